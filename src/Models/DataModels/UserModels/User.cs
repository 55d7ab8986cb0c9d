/*
 * The user row: account and password data, placement in the organization, profile and
 * emergency-contact details, device-monitoring settings, links to request workflows, and probation
 * and evaluation flags. The monitoring fields hold the current values of which
 * Log_User_Monitoring_Settings_Update records old and new copies.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class User
    {
        [Key]
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string user_email { get; set; }
        public string user_password { get; set; }
        /// <summary>
        /// Two algorithm names, the last and the current, are kept beside the password itself.
        /// </summary>
        public string last_password_algo { get; set; }
        public string current_password_algo { get; set; }
        public DateTime? last_password_update_date { get; set; }
        public string rand_id { get; set; }
        public bool is_locked { get; set; }
        /// <summary>
        /// status is an int, not a bool like is_locked.
        /// </summary>
        public int status { get; set; }
        public string user_cd { get; set; }
        public int company_key { get; set; }
        public int role_id { get; set; }
        /// <summary>
        /// Placement appears both as int ids here and as the user_department and user_location
        /// strings below.
        /// </summary>
        public int office_id { get; set; }
        public int department_id { get; set; }
        public string user_department { get; set; }
        public string user_location { get; set; }
        public bool backoffice_access { get; set; }
        public string weekend_off { get; set; }
        public string user_photo { get; set; }
        public string user_category { get; set; }
        public string user_position { get; set; }
        public string user_type { get; set; }
        public string user_gender { get; set; }
        public DateTime? user_doj { get; set; }
        public DateTime? user_dob { get; set; }
        public string personal_full_name { get; set; }
        public string personal_email { get; set; }
        public string personal_phone_number { get; set; }
        public string personal_address { get; set; }
        public string emergency_contact_full_name { get; set; }
        public string emergency_contact_phone_number { get; set; }
        public string emergency_contact_relationship { get; set; }
        public string emergency_contact_address { get; set; }
        public DateTime? profile_updated_at { get; set; }
        public bool is_app_mandatory { get; set; }
        public string allowed_mac_addresses { get; set; }
        public string allowed_ips { get; set; }
        public bool screen_shot_active { get; set; }
        public int screen_shot_interval { get; set; }
        public bool mouse_kb_idle_active { get; set; }
        public int mouse_kb_idle_interval { get; set; }
        /// <summary>
        /// Each request kind has its own nullable workflow id, so a user can have none set for a
        /// kind.
        /// </summary>
        public int? edit_time_request_workflow_id { get; set; }
        public int? time_off_request_workflow_id { get; set; }
        public int? flex_time_request_workflow_id { get; set; }
        public int? over_time_request_workflow_id { get; set; }
        public int? evaluation_workflow_id { get; set; }
        /// <summary>
        /// user_probation is an int, while in_probation below is a bool.
        /// </summary>
        public int user_probation { get; set; }
        public string recurrent_eve { get; set; }
        public bool in_probation { get; set; }
        public bool eva_after_probation { get; set; }
    }
}
