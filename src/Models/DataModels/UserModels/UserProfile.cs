/*
 * Holds user profile data in three shapes. The first is a full profile with ids, user name,
 * departments and location. The second is an update payload with the editable personal, employment
 * and emergency-contact fields. The third is a log row that stores each editable field as an old
 * and new pair. No behaviour lives here, so any rule about which fields may change is enforced by
 * the code that fills these objects.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    /// <summary>
    /// The departments and location values are single strings. Both dates are nullable, so a
    /// missing joining or birth date stays null instead of becoming DateTime.MinValue.
    /// </summary>
    public class UserProfile
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string departments { get; set; }
        public string location { get; set; }
        public string personal_full_name { get; set; }
        public string user_position { get; set; }
        public string personal_email { get; set; }
        public DateTime? user_doj { get; set; }
        public string user_gender { get; set; }
        public string user_type { get; set; }
        public string personal_phone_number { get; set; }
        public DateTime? user_dob { get; set; }
        public string personal_address { get; set; }
        public string emergency_contact_full_name { get; set; }
        public string emergency_contact_phone_number { get; set; }
        public string emergency_contact_relationship { get; set; }
        public string emergency_contact_address { get; set; }
        /// <summary>
        /// Content and ext travel as a pair, the same two strings that Base64FileDTO carries.
        /// </summary>
        public string Content { get; set; }
        public string ext { get; set; }
    }

    /// <summary>
    /// The update payload has no user_id, user_name, departments or location, so the target user
    /// must be identified by the caller, not by this object.
    /// </summary>
    public class UpdateUserProfile
    {
        public string personal_full_name { get; set; }
        public string user_position { get; set; }
        public string personal_email { get; set; }
        public DateTime? user_doj { get; set; }
        public string user_gender { get; set; }
        public string user_type { get; set; }
        public string personal_phone_number { get; set; }
        public DateTime? user_dob { get; set; }
        public string personal_address { get; set; }
        public string emergency_contact_full_name { get; set; }
        public string emergency_contact_phone_number { get; set; }
        public string emergency_contact_relationship { get; set; }
        public string emergency_contact_address { get; set; }
        public string Content { get; set; }
        public string ext { get; set; }

        /// <summary>
        /// This type is nested, so outside code names it UpdateUserProfile.Log_Update_User_Profile.
        /// It has an old and a new column for every UpdateUserProfile field except Content and ext,
        /// so changes to those two leave no record here.
        /// </summary>
        public class Log_Update_User_Profile
        {
            /// <summary>
            /// The Key attribute marks id as the primary key for Entity Framework.
            /// </summary>
            [Key]
            public int id { get; set; }
            public string old_personal_full_name { get; set; }
            public string new_personal_full_name { get; set; }
            public string old_user_position { get; set; }
            public string new_user_position { get; set; }
            public string old_personal_email { get; set; }
            public string new_personal_email { get; set; }
            public DateTime? old_user_doj { get; set; }
            public DateTime? new_user_doj { get; set; }
            public string old_user_gender { get; set; }
            public string new_user_gender { get; set; }
            public string old_user_type { get; set; }
            public string new_user_type { get; set; }
            public string old_personal_phone_number { get; set; }
            public string new_personal_phone_number { get; set; }
            public DateTime? old_user_dob { get; set; }
            public DateTime? new_user_dob { get; set; }
            public string old_personal_address { get; set; }
            public string new_personal_address { get; set; }
            public string old_emergency_contact_full_name { get; set; }
            public string new_emergency_contact_full_name { get; set; }
            public string old_emergency_contact_phone_number { get; set; }
            public string new_emergency_contact_phone_number { get; set; }
            public string old_emergency_contact_relationship { get; set; }
            public string new_emergency_contact_relationship { get; set; }
            public string old_emergency_contact_address { get; set; }
            public string new_emergency_contact_address { get; set; }
            public int created_by { get; set; }
            public string created_by_name { get; set; }
            /// <summary>
            /// created_date is a non-nullable DateTime, so an unset value reads as
            /// DateTime.MinValue rather than null.
            /// </summary>
            public DateTime created_date { get; set; }
        }
    }
}
