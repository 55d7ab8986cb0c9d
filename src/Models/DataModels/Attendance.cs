/*
 * Time tracking entities: a user's schedule with its times and hour limits, one attendance row per
 * user and date, and the check-in entries whose minutes add up into it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Schedule
    {
        [Key]
        public int schedule_id { get; set; }
        public int user_id { get; set; }
        public int company_id { get; set; }
        public bool is_strict_schedule { get; set; }
        public string schedule_type { get; set; }
        public string schedule_start_time { get; set; }
        public string schedule_end_time { get; set; }
        public string break_start_time { get; set; }
        public string break_end_time { get; set; }
        /// <summary>
        /// These limits are doubles; GetUserLimits copies all three from the user's newest schedule
        /// row.
        /// </summary>
        public double schedule_daily_limit { get; set; }
        public double schedule_weekly_limit { get; set; }
        public double schedule_monthly_limit { get; set; }
        public TimeSpan schedule_min_hrs { get; set; }
    }

    public class Attendance
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public DateTime date { get; set; }
        /// <summary>
        /// CheckinHelper copies the daily limit here when it creates the row.
        /// </summary>
        public double daily_limit { get; set; }
        /// <summary>
        /// This is the running sum of non-break check-in minutes whose start falls on this date.
        /// </summary>
        public int total_worked_min { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Checkin
    {
        [Key]
        public int checkin_id { get; set; }
        public int user_id { get; set; }
        public int task_id { get; set; }
        public int project_id { get; set; }
        public DateTime date_start { get; set; }
        /// <summary>
        /// date_end is nullable, but checkin_end is a non-nullable long that CheckinHelper fills
        /// from the end time.
        /// </summary>
        public DateTime? date_end { get; set; }
        public long checkin_start { get; set; }
        public long checkin_end { get; set; }
        /// <summary>
        /// This is an int, not a bool; CheckinHelper counts the entry's minutes only when it is 0.
        /// </summary>
        public int is_break { get; set; }
        public string notes { get; set; }
        public bool is_manual { get; set; }
        public bool is_approved { get; set; }
        public bool is_running { get; set; }
        public bool is_deleted { get; set; }
    }
}
