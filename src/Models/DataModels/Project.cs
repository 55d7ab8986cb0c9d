/*
 * Project and task rows, plus a summary shape for a task bar that combines a user's check-in with
 * the active task. Tasks point to projects by project_id, but the task stores it as a string while
 * the project stores an int, so matching them needs a conversion, for example from the string "12"
 * to the int 12.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Project
    {
        [Key]
        public int project_id { get; set; }
        public string project_title { get; set; }
        public string project_detail { get; set; }
        public string project_status { get; set; }
        /// <summary>
        /// The date is a string, so sorting or comparing projects by it works on text, not on
        /// dates.
        /// </summary>
        public string project_date { get; set; }
        public int company_id { get; set; }
        public string department_key { get; set; }
        public string location_key { get; set; }
        public int created_by { get; set; }
        public bool is_deleted { get; set; }
    }

    public class ProjectTasks
    {
        [Key]
        public int task_id { get; set; }
        public string task_name { get; set; }
        public string user_id { get; set; }
        public string project_id { get; set; }
        public string company_id { get; set; }
        public string status { get; set; }
        public bool is_pinned { get; set; }
        public bool is_deleted { get; set; }
    }

    /// <summary>
    /// Has no [Key], so it is an assembled result rather than a table row.
    /// </summary>
    public class TaskBarSummary
    {
        public int checkin_id { get; set; }
        /// <summary>
        /// Check-in start and end are longs while date_start is a DateTime, so two time
        /// representations appear side by side here.
        /// </summary>
        public long checkin_start { get; set; }
        public long checkin_end { get; set; }
        public DateTime date_start { get; set; }
        public bool break_bit { get; set; }
        public int total_worked_time { get; set; }
        public int total_break_time { get; set; }
        public long active_task_time { get; set; }
        public int total_checkins { get; set; }
        public int task_id { get; set; }
        public string task_name { get; set; }
        /// <summary>
        /// Nullable, so a task without a project can be represented.
        /// </summary>
        public int? project_id { get; set; }
        public string project_name { get; set; }
        public DateTime? reminder_time_start { get; set; }
        public int reminder_interval { get; set; }
        public DateTime current_server_time { get; set; }
    }
}
