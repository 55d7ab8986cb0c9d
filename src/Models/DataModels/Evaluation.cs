/*
 * Evaluation entities and report shapes. An evaluation request covers one user and holds a status,
 * type, probation flag, pending_at and flow type. There is one approval row per approver of a
 * request, with its own status and pending flag. Two read-only rows serve reports, one per
 * evaluation line and one per user being checked for a due evaluation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Evaluation_Requests
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public DateTime evaluation_date { get; set; }
        public int evaluation_template_id { get; set; }
        public string status { get; set; }
        public string type { get; set; }
        public bool is_probation { get; set; }
        /// <summary>
        /// pending_at is a nullable int here, but EvaluationReportRow.pending_at is a string.
        /// </summary>
        public int? pending_at { get; set; }
        public string approval_flow_type { get; set; }
        public int tenant_id { get; set; }
        public int created_by { get; set; }
        public string created_by_name { get; set; }
        public DateTime created_date { get; set; }
        public int? modified_by { get; set; }
        public string modified_by_name { get; set; }
        public DateTime? modified_date { get; set; }
    }

    public class Evaluation_Request_Approvals
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// This holds the id of the Evaluation_Requests row that the approval belongs to.
        /// </summary>
        public int evaluation_request_id { get; set; }
        public int user_id { get; set; }
        public int role_id { get; set; }
        public string status { get; set; }
        public bool is_pending { get; set; }
        public int tenant_id { get; set; }
        public int created_by { get; set; }
        public string created_by_name { get; set; }
        public DateTime created_date { get; set; }
        public int? modified_by { get; set; }
        public string modified_by_name { get; set; }
        public DateTime? modified_date { get; set; }
    }

    public class EvaluationReportRow
    {
        public int id { get; set; }
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string role { get; set; }
        public string user_photo { get; set; }
        public DateTime evaluation_date { get; set; }
        public string evaluation_type { get; set; }
        public string status { get; set; }
        public DateTime? user_doj { get; set; }
        public string pending_at { get; set; }
        public string approved_by { get; set; }
        /// <summary>
        /// template_questions is typed object, so it can hold any shape.
        /// </summary>
        public object template_questions { get; set; }
        public int total_records { get; set; }
    }

    public class EvaluationDueRow
    {
        public int user_id { get; set; }
        public int company_key { get; set; }
        /// <summary>
        /// user_doj is a long? here but a DateTime? in EvaluationReportRow, so moving values
        /// between the two needs a conversion.
        /// </summary>
        public long? user_doj { get; set; }
        public DateTime? evaluation_date { get; set; }
        public string eva_type { get; set; }
        /// <summary>
        /// user_probation is an int that sits beside the bool in_probation.
        /// </summary>
        public int user_probation { get; set; }
        public string recurrent_eve { get; set; }
        public bool in_probation { get; set; }
        public bool eva_after_probation { get; set; }
    }
}
