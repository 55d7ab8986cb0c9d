/*
 * Builds the ordered approver list for a user's request of one kind. GenerateApprovalWorkFlow
 * takes the workflow id that the user holds for that permission, reads the workflow type, the
 * user's departments and the user's location, and then gets candidate steps from the
 * ApprovalWorkFlowSteps procedure through ISP_Call. For workflows of type "Role", a candidate is
 * kept only if it can read and its access level reaches this user. The result has one Pending step
 * per approver, sorted by sort_id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Models.ViewModels.ApprovalWorkFlow;

namespace WebApi.Helpers
{
    public interface IApprovalWorkFlowHelper
    {
        Task<List<WorkflowStep>> GenerateApprovalWorkFlow(int user_id, Permissions permissions);
    }

    public class ApprovalWorkFlowHelper : IApprovalWorkFlowHelper
    {
        private readonly ApplicationDbContext _context;
        private readonly ISP_Call _spCall;

        public ApprovalWorkFlowHelper(ApplicationDbContext context, ISP_Call spCall)
        {
            _context = context;
            _spCall = spCall;
        }

        // The approvers of the user's workflow for the permission, by sort_id; null when there are none.
        public async Task<List<WorkflowStep>> GenerateApprovalWorkFlow(int user_id, Permissions permissions)
        {
            // The inner join with Roles supplies the precedence passed to the procedure. A missing
            // user, or a user whose role_id matches no role, yields null, and the switch below
            // then gives a null workflow id.
            var user = await _context.Users.Where(u => u.user_id == user_id).Join(_context.Roles, u => u.role_id, r => r.id, (u, r) => new { u, r.precedence }).FirstOrDefaultAsync();
            int? workflow_id = permissions switch
            {
                Permissions.EDIT_TIME_REQUEST => user?.u.edit_time_request_workflow_id,
                Permissions.TIME_OFF_REQUEST => user?.u.time_off_request_workflow_id,
                Permissions.FLEX_TIME_REQUEST => user?.u.flex_time_request_workflow_id,
                Permissions.OVER_TIME_REQUEST => user?.u.over_time_request_workflow_id,
                Permissions.EVALUATIONS => user?.u.evaluation_workflow_id,
                _ => null
            };
            // An unlisted permission and a user with no workflow of that kind both return null
            // rather than an empty list.
            if (workflow_id == null)
            {
                return null;
            }
            string type = _context.Approval_Workflows.Where(a => a.id == workflow_id).Select(a => a.type).FirstOrDefault();
            var departments = _context.User_Departments.Where(d => d.uid == user_id).Select(d => d.depid).ToList();
            // A non-numeric user_location leaves location at 0, and Custom matching then compares
            // against 0.
            int.TryParse(user.u.user_location, out int location);

            var param = new DynamicParameters();
            param.Add("permissionId", (int)permissions);
            param.Add("precedence", user.precedence);
            param.Add("approval_workflow_id", workflow_id);
            param.Add("approval_type", type);
            // Rows are grouped by user_id so that each approver counts once. For types other than
            // Role, every group is kept. For Role, read and access_level come from the group's
            // first row. All and Location always pass. Department passes when any user_department
            // in the group is one of the user's departments: with departments [4, 9] and rows for
            // departments 2 and 9, the approver is kept. Custom passes when any entity matches a
            // department or equals the location.
            var steps = _spCall.ReturnList<ApprovalWorkFlowStepsDTO>(SPName.ApprovalWorkFlowSteps, param)
                .GroupBy(s => s.user_id)
                .Where(g => type != "Role" || (g.First().read && (g.First().access_level == "All" || g.First().access_level == "Location"
                    || (g.First().access_level == "Department" && g.Any(s => departments.Contains(s.user_department)))
                    || (g.First().access_level == "Custom" && g.Any(s => departments.Contains(s.role_custom_permission_entity) || s.role_custom_permission_entity == location)))))
                .Select(g => g.First())
                .Select(s => new WorkflowStep { status = ApprovalStatus.Pending, role = s.role_id, user_id = s.user_id, flow_type = s.flow_type, sort_id = s.sort_id, is_self = s.is_self })
                .OrderBy(s => s.sort_id)
                .ToList();
            // When filtering leaves no steps, the result is null, the same as having no workflow.
            return steps.Count == 0 ? null : steps;
        }
    }
}
