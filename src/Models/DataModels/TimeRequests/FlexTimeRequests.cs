/*
 * Flex-time request rows: the request itself, one approval row per approver, and make-up
 * compensation entries. Approvals and compensations point back to the request through
 * flex_time_request_id, while the request's status, pending_at and approval_flow_type record where
 * it stands in its approval flow.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.TimeRequests
{
    public class Flex_Time_Request
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string type { get; set; }
        public string reason { get; set; }
        /// <summary>
        /// Durations are whole minutes, so 1.5 hours is stored as 90.
        /// </summary>
        public int minutes { get; set; }
        public DateTime date { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Nullable, so a request with nobody pending can hold null.
        /// </summary>
        public int? pending_at { get; set; }
        public string approval_flow_type { get; set; }
        public string reject_reason { get; set; }
        public bool update_lock { get; set; }
        public bool is_deleted { get; set; }
        public int created_by { get; set; }
        public DateTime created_date { get; set; }
        /// <summary>
        /// Nullable, unlike created_by and created_date.
        /// </summary>
        public int? modified_by { get; set; }
        public DateTime? modified_date { get; set; }
    }

    public class Flex_Time_Request_Approval
    {
        [Key]
        public int id { get; set; }
        public int flex_time_request_id { get; set; }
        public int user_id { get; set; }
        public int role_id { get; set; }
        public string status { get; set; }
        /// <summary>
        /// is_pending is kept per approver row, separate from the status string.
        /// </summary>
        public bool is_pending { get; set; }
        public string reason { get; set; }
    }

    public class Flex_Time_Request_Makeup_Compensations
    {
        [Key]
        public int id { get; set; }
        public int flex_time_request_id { get; set; }
        public int user_id { get; set; }
        public int minutes { get; set; }
        public DateTime date { get; set; }
        /// <summary>
        /// compensations_type is free text, and the minutes and date beside it say how much is made
        /// up and when.
        /// </summary>
        public string compensations_type { get; set; }
        public bool is_deleted { get; set; }
        public DateTime created_date { get; set; }
    }
}
