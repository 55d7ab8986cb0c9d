/*
 * Describes an approval flow with its steps. Each step names a role_id, a user_id and a sort_id,
 * and also carries the approval_workflow_id of its flow.
 */
using System;
using System.Collections.Generic;

namespace WebApi.Models.ViewModels.ApprovalWorkFlow
{
    public class ApprovalFlowDTO
    {
        public int id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string flow_type { get; set; }
        public string template_type { get; set; }
        public bool is_self { get; set; }
        /// <summary>
        /// created_by and modified_by are strings here, not integer ids, and both dates are
        /// nullable.
        /// </summary>
        public string created_by { get; set; }
        public string modified_by { get; set; }
        public DateTime? created_date { get; set; }
        public DateTime? modified_date { get; set; }
        /// <summary>
        /// steps starts as an empty list, so a flow with no steps serialises as an empty array
        /// rather than null.
        /// </summary>
        public List<ApprovalFlowStepDTO> steps { get; set; } = new List<ApprovalFlowStepDTO>();
    }

    public class ApprovalFlowStepDTO
    {
        public int id { get; set; }
        public int approval_workflow_id { get; set; }
        public int role_id { get; set; }
        public int user_id { get; set; }
        public int sort_id { get; set; }
    }
}
