/*
 * Rows for late, edited and time-off requests, plus the categories that edit requests use. Each
 * request carries user_id, a date or date range, an amount, a status string and a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.TimeRequests
{
    // Request tables that no endpoint here writes: the dashboard and notification procedures and payroll read them, the calendar the time-off ones.
    public class Late_Time_Request
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public DateTime date { get; set; }
        public int minutes { get; set; }
        public string status { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Edit_Time_Request
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        /// <summary>
        /// Holds an Edit_Time_Category.id.
        /// </summary>
        public int category_id { get; set; }
        public DateTime date { get; set; }
        /// <summary>
        /// Whole minutes, as on Late_Time_Request.
        /// </summary>
        public int minutes { get; set; }
        public string status { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Time_Off_Request
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public int time_off_type_id { get; set; }
        public DateTime date_from { get; set; }
        public DateTime date_to { get; set; }
        /// <summary>
        /// Time off is counted in double hours here, while the late and edit requests use int
        /// minutes, so 90 minutes late can be compared with 1.5 hours off only after conversion.
        /// </summary>
        public double hours { get; set; }
        public string status { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Edit_Time_Category
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// parent_id is a non-nullable int, so a top-level category has to store some value rather
        /// than null.
        /// </summary>
        public int parent_id { get; set; }
        public string name { get; set; }
    }
}
