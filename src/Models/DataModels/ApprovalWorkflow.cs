/*
 * Approval workflow entities: the workflow header, with its type, flow type, self flag and audit
 * fields, and its steps, held either per role or per user and ordered by sort_id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Approval_Workflow
    {
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The approval helper compares this with "Role" to decide whether access-level filtering
        /// applies to the steps.
        /// </summary>
        public string type { get; set; }
        public string flow_type { get; set; }
        public string template_type { get; set; }
        public bool is_self { get; set; }
        public bool is_archived { get; set; }
        public bool is_deleted { get; set; }
        public int tenant_id { get; set; }
        public int created_by { get; set; }
        public string created_by_name { get; set; }
        public DateTime created_date { get; set; }
        /// <summary>
        /// The modified fields are nullable, while the created fields are not.
        /// </summary>
        public int? modified_by { get; set; }
        public string modified_by_name { get; set; }
        public DateTime? modified_date { get; set; }
    }

    public class Approval_Workflow_Step
    {
        [Key]
        public int id { get; set; }
        public int approval_workflow_id { get; set; }
        public int role_id { get; set; }
        public int sort_id { get; set; }
    }

    public class Approval_Workflow_User_Steps
    {
        [Key]
        public int id { get; set; }
        public int approval_workflow_id { get; set; }
        public int user_id { get; set; }
        public int sort_id { get; set; }
    }
}
