/*
 * Two step shapes for approval workflows. WorkflowStep carries a status and calls its role field
 * role. ApprovalWorkFlowStepsDTO calls that field role_id and adds a read flag, access_level,
 * user_department and role_custom_permission_entity.
 */
namespace WebApi.Models.ViewModels.ApprovalWorkFlow
{
    public class WorkflowStep
    {
        public int user_id { get; set; }
        public int role { get; set; }
        public string status { get; set; }
        public string flow_type { get; set; }
        public int sort_id { get; set; }
        public bool is_self { get; set; }
    }

    public class ApprovalWorkFlowStepsDTO
    {
        public int user_id { get; set; }
        public int role_id { get; set; }
        public bool read { get; set; }
        public string access_level { get; set; }
        public string flow_type { get; set; }
        public int sort_id { get; set; }
        public bool is_self { get; set; }
        public int user_department { get; set; }
        public int role_custom_permission_entity { get; set; }
    }
}
