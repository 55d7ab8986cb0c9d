/*
 * Per-user settings shapes for activity monitoring and for work schedules.
 */
using System;

namespace WebApi.Models.ViewModels
{
    public class User_Montoring_Settings
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public bool screen_shot_active { get; set; }
        /// <summary>
        /// Both intervals are plain integers; this type does not fix their unit.
        /// </summary>
        public int screen_shot_interval { get; set; }
        public bool mouse_kb_idle_active { get; set; }
        public int mouse_kb_idle_interval { get; set; }
        /// <summary>
        /// allowed_mac_addresses and allowed_ips are single strings rather than lists.
        /// </summary>
        public string allowed_mac_addresses { get; set; }
        public string allowed_ips { get; set; }
        public bool is_app_mandatory { get; set; }
        public string notes { get; set; }
    }

    public class WorkScheduleSettingsDTO
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public bool is_strict_schedule { get; set; }
        public string schedule_type { get; set; }
        /// <summary>
        /// Schedule and break times are strings and the limits are doubles. schedule_min_hrs,
        /// however, is a TimeSpan, so it serialises in TimeSpan text form rather than as a number.
        /// </summary>
        public string schedule_start_time { get; set; }
        public string schedule_end_time { get; set; }
        public string break_start_time { get; set; }
        public string break_end_time { get; set; }
        public double schedule_daily_limit { get; set; }
        public double schedule_weekly_limit { get; set; }
        public double schedule_monthly_limit { get; set; }
        public TimeSpan schedule_min_hrs { get; set; }
        public string notes { get; set; }
    }
}
