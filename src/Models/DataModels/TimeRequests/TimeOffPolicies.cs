/*
 * Time-off policy rows: the list of time-off types, the policies for a type, and link rows that
 * assign a policy to a location or to a department.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.TimeRequests
{
    public class Time_Off_Type
    {
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        public int sort_order { get; set; }
    }

    public class Time_Off_Policy
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// Holds a Time_Off_Type.id.
        /// </summary>
        public int time_off_type_id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public bool is_allowed { get; set; }
        public int advance_notice_hrs { get; set; }
        public bool special_concession_allowed { get; set; }
        public bool department_multiple_user_can_apply { get; set; }
        /// <summary>
        /// A double with no range enforced here.
        /// </summary>
        public double department_maximum_time_off_percentage { get; set; }
        public string department_restrict_or_alert_on_limit { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Location_Policy
    {
        [Key]
        public int id { get; set; }
        public int location_id { get; set; }
        public int policy_id { get; set; }
        /// <summary>
        /// A link row pairs location_id and policy_id with a policy_type string; Department_Policy
        /// has the same shape with department_id instead.
        /// </summary>
        public string policy_type { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Department_Policy
    {
        [Key]
        public int id { get; set; }
        public int department_id { get; set; }
        public int policy_id { get; set; }
        public string policy_type { get; set; }
        public bool is_deleted { get; set; }
    }
}
