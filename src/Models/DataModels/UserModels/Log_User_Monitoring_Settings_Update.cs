/*
 * Each row records one change to a user's monitoring settings as an old and a new value for seven
 * fields that share their names with User fields, plus notes and the author by id and by name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class Log_User_Monitoring_Settings_Update
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string user_name { get; set; }
        public DateTime date { get; set; }
        public bool old_screen_shot_active { get; set; }
        public int old_screen_shot_interval { get; set; }
        public bool old_mouse_kb_idle_active { get; set; }
        public int old_mouse_kb_idle_interval { get; set; }
        /// <summary>
        /// MAC addresses and IPs are single strings, so several of them are packed into one value.
        /// </summary>
        public string old_allowed_mac_addresses { get; set; }
        public string old_allowed_ips { get; set; }
        public bool old_is_app_mandatory { get; set; }
        public bool new_screen_shot_active { get; set; }
        public int new_screen_shot_interval { get; set; }
        public bool new_mouse_kb_idle_active { get; set; }
        public int new_mouse_kb_idle_interval { get; set; }
        public string new_allowed_mac_addresses { get; set; }
        public string new_allowed_ips { get; set; }
        public bool new_is_app_mandatory { get; set; }
        public string notes { get; set; }
        public int created_by { get; set; }
        public string created_by_name { get; set; }
    }
}
