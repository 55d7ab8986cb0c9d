/*
 * Each row records one change to a user's schedule settings, storing every field once with an _old
 * suffix and once with _new, plus notes and the author by id and by name. The suffix comes last
 * here, while the monitoring log puts old_ and new_ first.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class Log_User_Schedule_Settings_Update
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string user_name { get; set; }
        public DateTime date { get; set; }
        public bool is_strict_schedule_old { get; set; }
        public string schedule_type_old { get; set; }
        /// <summary>
        /// Times are strings, as on Location, so their format depends on the writer.
        /// </summary>
        public string schedule_start_time_old { get; set; }
        public string schedule_end_time_old { get; set; }
        public string break_start_time_old { get; set; }
        public string break_end_time_old { get; set; }
        public double schedule_daily_limit_old { get; set; }
        public double schedule_weekly_limit_old { get; set; }
        public double schedule_monthly_limit_old { get; set; }
        /// <summary>
        /// Minimum hours are a TimeSpan here but a double in Location.min_hours, so 7.5 there
        /// corresponds to 7 hours 30 minutes here.
        /// </summary>
        public TimeSpan schedule_min_hrs_old { get; set; }
        public bool is_strict_schedule_new { get; set; }
        public string schedule_type_new { get; set; }
        public string schedule_start_time_new { get; set; }
        public string schedule_end_time_new { get; set; }
        public string break_start_time_new { get; set; }
        public string break_end_time_new { get; set; }
        public double schedule_daily_limit_new { get; set; }
        public double schedule_weekly_limit_new { get; set; }
        public double schedule_monthly_limit_new { get; set; }
        public TimeSpan schedule_min_hrs_new { get; set; }
        public string notes { get; set; }
        public int created_by { get; set; }
        public string created_by_name { get; set; }
    }
}
