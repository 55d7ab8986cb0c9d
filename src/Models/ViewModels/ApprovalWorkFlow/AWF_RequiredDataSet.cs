/*
 * Request shapes for approval-flow operations, each keyed by approval_flow_id.
 */
using System.Collections.Generic;

namespace WebApi.Models.ViewModels.ApprovalWorkFlow
{
    public class AWF_RequiredDataSetAssignedUsers
    {
        public int approval_flow_id { get; set; }
    }

    public class AWF_AlternateApprovalFlow
    {
        public int user_id { get; set; }
        public int alt_approval_flow_id { get; set; }
    }

    public class AWF_RequiredDataSetArchive
    {
        public int approval_flow_id { get; set; }
        /// <summary>
        /// The archive and delete requests have the same fields: the flow id plus per-user
        /// alternate flow ids. The list starts empty, so a request that omits alt_ids gives an
        /// empty list instead of null.
        /// </summary>
        public List<AWF_AlternateApprovalFlow> alt_ids { get; set; } = new List<AWF_AlternateApprovalFlow>();
    }

    public class AWF_RequiredDataSetDelete
    {
        public int approval_flow_id { get; set; }
        public List<AWF_AlternateApprovalFlow> alt_ids { get; set; } = new List<AWF_AlternateApprovalFlow>();
    }
}
