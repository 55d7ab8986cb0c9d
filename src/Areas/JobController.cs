/*
 * Generates pending employee evaluations in one batch run. It also creates the approval rows for
 * each one. The endpoint walks every user row from the evaluation repository. From the join date,
 * last evaluation date, recurrence setting and probation settings, it decides whether an
 * evaluation is due and for which date. For each due date that falls inside the allowed window, it
 * saves an Evaluation_Requests row first, so the generated id exists. It then asks
 * GenerateApprovalWorkFlowForJob for the ordered approver steps and writes one
 * Evaluation_Request_Approvals row per step. If no steps come back, it deletes the request again.
 * All reads and writes share the one injected context, and SaveChanges runs after each add, so
 * work done for earlier users stays saved if a later user fails.
 */
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using WebApi.Models;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using WebApi.Models.ViewModels.ApprovalWorkFlow;
using WebApi.Models.ViewModels.TimeRequest;

namespace WebApi.Areas
{
    /// <summary>
    /// The [controller] token resolves to "Job", so the endpoint below is served at
    /// api/Job/SaveEvaluationRequests, and every action needs an authenticated caller.
    /// </summary>
    [Route("api/[controller]")]
    [Authorize]
    public class JobController : ControllerBase
    {
        /// <summary>
        /// Kept from injection alongside the other services; the code shown here does not call it.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Every entity query and write in this controller goes through this context, including the
        /// permission lookup and the workflow queries.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly IApprovalWorkFlowHelper _approvalWorkFlowHelper;
        private ActiveUser _activeUser;
        /// <summary>
        /// Supplies the candidate user rows that SaveEvaluationRequests walks.
        /// </summary>
        private IEvaluationRepository _evaluationRepository;
        /// <summary>
        /// Runs the stored procedure that returns the raw approval workflow steps.
        /// </summary>
        private readonly ISP_Call _spCall;

        /// <summary>
        /// All dependencies arrive through dependency injection and are only stored here; no work
        /// is done until an action runs.
        /// </summary>
        public JobController(
            ApplicationDbContext context,
            IMapper mapper,
            IApprovalWorkFlowHelper approvalWorkFlowHelper,
            ActiveUser activeUser,
            IEvaluationRepository evaluationRepository,
            ISP_Call spCall
            )
        {
            this._context = context;
            this._mapper = mapper;

            this._approvalWorkFlowHelper = approvalWorkFlowHelper;
            this._activeUser = activeUser;
            this._evaluationRepository = evaluationRepository;
            this._spCall = spCall;
        }
        /// <summary>
        /// Returns 403 without touching data when the permission check fails, 500 with "Failed" if
        /// anything throws, and "Done" otherwise, even when no evaluation was created.
        /// </summary>
        [HttpGet("SaveEvaluationRequests")]
        public async Task<IActionResult> SaveEvaluationRequests()
        {
            // A null permission record or a false create flag ends the request before any user is
            // read.
            var permission = _context.ActiveUserPermission(47);
            if (permission == null || !permission.create)
            {
                return new JsonResult(new { message = "You don't have permission to generate evaluations" }) { StatusCode = 403 };
            }
            try
            {
                var users = _evaluationRepository.GetUsersToGenerateEvaluations();

                foreach (var item in users)
                {
                    int user_id = item.user_id;
                    bool is_probation = false;
                    // user_doj holds Unix seconds; a user without one gets no evaluation at all,
                    // because every branch below depends on the join date.
                    var doj = item.user_doj != null ? UnixTimestampToDateTime(item.user_doj.Value) : (DateTime?)null;
                    if (doj != null)
                    {
                        bool is_eval = false;
                        string eval_type = "";

                        var newDate = DateTime.Now;
                        int evaluationID = 0;

                        // A null recurrence becomes empty so the ToLower calls cannot throw; an
                        // empty value matches no recurrence branch and only the probation branch
                        // further down can still apply.
                        item.recurrent_eve = item.recurrent_eve == null ? "" : item.recurrent_eve;
                        if (item.evaluation_date != null)
                        {
              

                            var todayDate = DateTime.Now;
                            // Fractional days elapsed since the last evaluation.
                            var evaDate = todayDate.Subtract(item.evaluation_date.Value).TotalDays;
                            // The last evaluation was a probation one, so the next cycle is
                            // counted from the join date rather than from that evaluation.
                            if (item.eva_type.ToLower() == "probation")
                            {
                                // A probation length of 0 falls back to 90 days. The probation
                                // days are added to the days since that evaluation. Example: 90
                                // probation days plus 275 days since evaluation gives 365, so a
                                // yearly user is due on join date + 1 year.
                                int probationDays = item.user_probation == 0 ? 90 : item.user_probation;
                                if (item.recurrent_eve.ToLower() == "yearly" && (evaDate + probationDays >= 365))
                                {
                                    newDate = doj.Value.AddYears(1);
                                    is_eval = true;
                                    eval_type = "Yearly";
                                }
                                else if (item.recurrent_eve.ToLower() == "quarterly" && (evaDate + probationDays >= 90))
                                {
                                    newDate = doj.Value.AddMonths(3);
                                    is_eval = true;
                                    eval_type = "Quarterly";
                                }
                                else if (item.recurrent_eve.ToLower() == "half yearly" && (evaDate + probationDays >= 180))
                                {
                                    newDate = doj.Value.AddMonths(6);
                                    is_eval = true;
                                    eval_type = "Half Yearly";
                                }
                                else
                                {
                                    // Recurrence not set or interval not yet reached: no request
                                    // for this user.
                                    continue;
                                }
                            }
                            else
                            {
                                // Regular cycle anchored on the last evaluation. Example: half
                                // yearly and last evaluated 200 days ago, 200 >= 180, so the new
                                // date is evaluation_date + 6 months.
                                if (item.recurrent_eve.ToLower() == "yearly" && evaDate >= 365)
                                {
                                    newDate = item.evaluation_date.Value.AddYears(1);
                                    is_eval = true;
                                    eval_type = "Yearly";
                                }
                                else if (item.recurrent_eve.ToLower() == "half yearly" && evaDate >= 180)
                                {
                                    newDate = item.evaluation_date.Value.AddMonths(6);
                                    is_eval = true;
                                    eval_type = "Half Yearly";
                                }
                                else if (item.recurrent_eve.ToLower() == "quarterly" && evaDate >= 90)
                                {
                                    newDate = item.evaluation_date.Value.AddMonths(3);
                                    is_eval = true;
                                    eval_type = "Quarterly";
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        else if (item.evaluation_date == null && item.in_probation == false)
                        {
                            var probationDays = item.user_probation;
                            DateTime confirmat_date;
                            // A positive probation length counts in days; otherwise the probation
                            // period is three calendar months.
                            if (probationDays > 0)
                            {
                                confirmat_date = doj.Value.AddDays(probationDays);
                            }
                            else
                            {
                                confirmat_date = doj.Value.AddMonths(3);
                            }

                            // The probation length in days. Three calendar months gives 89 to 92
                            // depending on the months covered.
                            var confirmationDays = confirmat_date.Subtract(doj.Value).TotalDays;


                            var todayDate = DateTime.Now;
                            var evaDate = todayDate.Subtract(doj.Value).TotalDays;

                            if (item.recurrent_eve.ToLower() == "yearly" && evaDate >= 365)
                            {
                                // Whole calendar-year difference. Example: joined in the autumn
                                // three years ago and run in spring, the date becomes join + 3
                                // years, which is still in the future, so the window check below
                                // rejects it and nothing is created.
                                var year = DateTime.Now.Year - doj.Value.Year;


                                newDate = doj.Value.AddYears(year);
                                is_eval = true;
                                eval_type = "Yearly";
                            }
                            else if (item.recurrent_eve.ToLower() == "half yearly" && evaDate > 180)
                            {
                                newDate = doj.Value.AddMonths(6);
                                is_eval = true;
                                eval_type = "Half Yearly";
                            }
                            else if (item.recurrent_eve.ToLower() == "quarterly" && evaDate > 90)
                            {
                                newDate = doj.Value.AddMonths(3);
                                is_eval = true;
                                eval_type = "Quarterly";
                            }
                            else if (evaDate >= probationDays && item.eva_after_probation == true)
                            {
                                // Example: a 90-day probation gives confirmationDays 90, so the
                                // probation evaluation is dated join + 89 days.
                                probationDays = (int)confirmationDays - 1;
                                newDate = doj.Value.AddDays(probationDays);
                                is_eval = true;
                                is_probation = true;
                                eval_type = "Probation";
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // A date before the fixed cutoff or later than now is skipped without any
                        // record being written.
                        if (newDate >= DateTime.Parse("2021-07-01") && newDate <= DateTime.Now)
                        {
                            if (is_eval && eval_type != "")
                            {
                                // Template id, creator id and creator name are fixed values for
                                // system-generated requests; the tenant comes from the user row's
                                // company_key.
                                var evaluationModel = new Evaluation_Requests
                                {
                                    user_id = user_id,
                                    evaluation_date = newDate,
                                    evaluation_template_id = 1,
                                    status = "Pending",
                                    type = eval_type,
                                    is_probation = is_probation,
                                    created_by = 528,
                                    created_by_name = "system",
                                    tenant_id = item.company_key,
                                    created_date = DateTime.UtcNow,
                                };
                                _context.Evaluation_Requests.Add(evaluationModel);
                                // Saving here fills the generated id, which every approval row
                                // below references.
                                _context.SaveChanges();
                                evaluationID = evaluationModel.id;
                                int FirstRequestSendToId = 0;
                                int FirstRequestSendToRoleId = 0;
                                List<int> SameRoleSendToId = new List<int>();
                                // Null means no usable approvers: no workflow assigned, no rows
                                // from the stored procedure, none left after access filtering, or
                                // an error inside the generator.
                                var steps = await GenerateApprovalWorkFlowForJob(user_id, Permissions.EVALUATIONS);
                                if (steps != null)
                                {

                                    // Steps arrive sorted by sort_id, so the self-check flag and
                                    // the first recipient both come from the lowest sort_id step.
                                    bool is_selfCheck = steps.Select(x => x.is_self).FirstOrDefault();
                                    // Find returns the tracked entity, so the pending_at and
                                    // status changes below are saved by the later SaveChanges
                                    // calls.
                                    Evaluation_Requests evaluation = _context.Evaluation_Requests.Find(evaluationID);
                                    FirstRequestSendToId = steps.FirstOrDefault().user_id;
                                    FirstRequestSendToRoleId = steps.FirstOrDefault().role;
                                    steps = steps.OrderBy(x => x.sort_id).ToList();
                                    // Other approvers holding the same role as the first recipient
                                    // become pending alongside that recipient in a chronological
                                    // flow.
                                    SameRoleSendToId = steps.Where(a => a.role == FirstRequestSendToRoleId && a.user_id != FirstRequestSendToId).Select(s => s.user_id).ToList();

                                    // With self-check, the employee gets the first pending
                                    // approval, and no chronological approver is marked pending
                                    // yet.
                                    if (is_selfCheck)
                                    {
                                        var requestApprovalSelfCheck = new Evaluation_Request_Approvals
                                        {
                                            user_id = user_id,
                                            evaluation_request_id = evaluationID,
                                            status = "Pending",
                                            is_pending = true,
                                            created_by = 528,
                                            created_by_name = "system",
                                            tenant_id = evaluationModel.tenant_id,
                                            created_date = DateTime.UtcNow,
                                        };
                                        _context.Evaluation_Request_Approvals.Add(requestApprovalSelfCheck);
                                        _context.SaveChanges();
                                    }

                                    // One approval row per step. pending_at and approval_flow_type
                                    // are overwritten on every iteration, so the last step's flow
                                    // type is what stays on the request.
                                    steps.ForEach(e =>
                                    {
                                        var requestApproval = new Evaluation_Request_Approvals
                                        {
                                            user_id = e.user_id,
                                            evaluation_request_id = evaluationID,
                                            status = e.status,
                                            role_id = e.role,
                                            created_by = 528,
                                            created_by_name = "system",
                                            tenant_id = evaluationModel.tenant_id,
                                            created_date = DateTime.UtcNow,
                                        };
                                        // Chronological: only the first recipient and that
                                        // recipient's same-role peers start pending, and only when
                                        // there is no self-check.
                                        if (e.flow_type == ApprovalFlowType.ChronologicalOrder)
                                        {


                                            if (e.user_id == FirstRequestSendToId && (is_selfCheck == false))
                                            {
                                                requestApproval.is_pending = true;
                                            }

                                            if (SameRoleSendToId != null && (is_selfCheck == false) && SameRoleSendToId.Any(s => s == e.user_id))
                                            {
                                                requestApproval.is_pending = true;
                                            }

                                            evaluation.pending_at = FirstRequestSendToId;
                                            evaluation.approval_flow_type = ApprovalFlowType.ChronologicalOrder;
                                        }
                                        else if (e.flow_type == ApprovalFlowType.AllAtOnce)
                                        {
                                            // All at once: every approver is pending immediately,
                                            // so no single user holds the request.
                                            requestApproval.is_pending = true;
                                            evaluation.pending_at = null;
                                            evaluation.approval_flow_type = ApprovalFlowType.AllAtOnce;
                                        }
                                        _context.Evaluation_Request_Approvals.Add(requestApproval);
                                        // Each approval is saved on its own; a failure partway
                                        // leaves the earlier approvals in the database.
                                        _context.SaveChanges();

                                    });

                                    evaluation.status = "Pending";
                                    // Recomputed after the loop so pending_at matches the flow
                                    // type that stayed on the request.
                                    evaluation.pending_at = evaluation.approval_flow_type == ApprovalFlowType.AllAtOnce ? null : FirstRequestSendToId;
                                    _context.SaveChanges();
                                }
                                else
                                {
                                    // Without approvers the request would never progress, so the
                                    // freshly saved row is deleted.
                                    _context.Evaluation_Requests.Remove(evaluationModel);
                                    _context.SaveChanges();
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception detail is not returned. Requests and approvals saved for earlier
                // users are kept.
                return new JsonResult(new { message = "Failed" }) { StatusCode = 500 };
            }

            return new JsonResult(new { message = "Done" });
        }

        /// <summary>
        /// Converts seconds since the Unix epoch into a UTC DateTime. Fractional seconds are kept
        /// down to tick precision; for example, 86400 gives exactly one day after the epoch start.
        /// </summary>
        public static DateTime UnixTimestampToDateTime(double unixTime)
        {
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            long unixTimeStampInTicks = (long)(unixTime * TimeSpan.TicksPerSecond);
            return new DateTime(unixStart.Ticks + unixTimeStampInTicks, System.DateTimeKind.Utc);
        }

        /// <summary>
        /// Builds the ordered approver list for one user and one module. It returns null instead of
        /// throwing when the user has no workflow for the module, when nothing qualifies, or when
        /// any step fails.
        /// </summary>
        private async Task<List<WorkflowStep>> GenerateApprovalWorkFlowForJob(int user_id, Permissions permissions)
        {
            try
            {
                var approval_workflow = _context.Approval_Workflows.FirstOrDefault();

                // Joins the user to their role to get the role precedence and the per-module
                // workflow ids. If the user is not found, the result is null and the next property
                // access throws into the catch below.
                var suggestedUserPermissions = await _context.Users.Where(u => u.user_id == user_id)
                                                    .Join(_context.Roles, u => u.role_id, r => r.id, (u, r) => new
                                                    {
                                                        role_precedence = r.precedence,
                                                        edit_time_request_workflow_id = u.edit_time_request_workflow_id,
                                                        time_off_request_workflow_id = u.time_off_request_workflow_id,
                                                        flex_time_request_workflow_id = u.flex_time_request_workflow_id,
                                                        over_time_request_workflow_id = u.over_time_request_workflow_id,
                                                        user_location = u.user_location,
                                                        evaluation_workflow_id = u.evaluation_workflow_id,
                                                    })
                      .IgnoreQueryFilters().FirstOrDefaultAsync();



                // Department ids of the user, used by the Department and Custom access checks.
                var user_departments = _context.User_Departments.IgnoreQueryFilters().Where(e => e.uid == user_id).Select(e => e.depid).ToList();

                int? approval_workflow_id = null;

                // Only one of these conditions can match, and it picks the user's workflow id
                // column for the requested module.
                if (permissions == Permissions.EDIT_TIME_REQUEST)
                {
                    approval_workflow_id = suggestedUserPermissions.edit_time_request_workflow_id;
                }
                if (permissions == Permissions.TIME_OFF_REQUEST)
                {
                    approval_workflow_id = suggestedUserPermissions.time_off_request_workflow_id;
                }
                if (permissions == Permissions.FLEX_TIME_REQUEST)
                {
                    approval_workflow_id = suggestedUserPermissions.flex_time_request_workflow_id;
                }
                if (permissions == Permissions.OVER_TIME_REQUEST)
                {
                    approval_workflow_id = suggestedUserPermissions.over_time_request_workflow_id;
                }
                if (permissions == Permissions.EVALUATIONS)
                {
                    approval_workflow_id = suggestedUserPermissions.evaluation_workflow_id;
                }
                if (approval_workflow_id == null)
                {
                    // Caught by the method's own catch, so the caller sees null.
                    throw new Exception("No Workflow Defined for given module");
                }
                var parameters = new DynamicParameters();
                parameters.Add("permissionId", (int)permissions);
                parameters.Add("precedence", suggestedUserPermissions.role_precedence);
                parameters.Add("approval_workflow_id", approval_workflow_id);
                // The workflow's type; the value "Role" switches on the access-level filtering
                // below.
                var approval_type = _context.Approval_Workflows.Where(a => (a.id == approval_workflow_id)).IgnoreQueryFilters().Select(s => s.type).FirstOrDefault();
                parameters.Add("approval_type", approval_type);

                var wfsList = _spCall.ReturnList<ApprovalWorkFlowStepsDTO>(SPName.ApprovalWorkFlowSteps, parameters);
                List<WorkflowStep> requestApprovals = new List<WorkflowStep>();

                // No rows from the procedure means no approvers.
                if (wfsList.Count() == 0)
                {
                    return null;
                }
                if (approval_type == "Role")
                {
                    // Rows are grouped per approver so each user appears once. The group's first
                    // row supplies read access, access level, role, sort order and the self flag.
                    foreach (var e in wfsList.GroupBy(e => e.user_id))
                    {
                        var wfs = e.FirstOrDefault();
                        // Approvers without read access are left out.
                        if (!wfs.read)
                        {
                            continue;
                        }
                        if (wfs.access_level == "All")
                        {
                            requestApprovals.Add(new WorkflowStep { status = "Pending", role = wfs.role_id, user_id = wfs.user_id, flow_type = wfs.flow_type, sort_id = wfs.sort_id, is_self = wfs.is_self });
                        }
                        if (wfs.access_level == "Location")
                        {
                            var suggestedUserLocationWise = true;
                            if (suggestedUserLocationWise)
                            {
                                requestApprovals.Add(new WorkflowStep { status = "Pending", role = wfs.role_id, user_id = wfs.user_id, flow_type = wfs.flow_type, sort_id = wfs.sort_id, is_self = wfs.is_self });
                            }
                        }
                        else if (wfs.access_level == "Department")
                        {
                            // Department access qualifies when any row of this approver's group
                            // names a department the user belongs to.
                            bool suggestedUserDepartmentWise = e.Join(user_departments, step => step.user_department, ud => ud, (step, ud) => ud).Any();
                            if (suggestedUserDepartmentWise)
                            {
                                requestApprovals.Add(new WorkflowStep { status = "Pending", role = wfs.role_id, user_id = wfs.user_id, flow_type = wfs.flow_type, sort_id = wfs.sort_id, is_self = wfs.is_self });
                            }
                        }
                        else if (wfs.access_level == "Custom")
                        {
                            // A non-numeric or missing location parses to 0. Custom access
                            // qualifies when a row's custom entity matches one of the user's
                            // departments or this parsed location.
                            int.TryParse(suggestedUserPermissions.user_location, out var user_location_parsed);
                            var suggestedCustom = e.Where(x => user_departments.Contains(x.role_custom_permission_entity) || (x.role_custom_permission_entity == user_location_parsed)).Any();
                            if (suggestedCustom)
                            {
                                requestApprovals.Add(new WorkflowStep { status = "Pending", role = wfs.role_id, user_id = wfs.user_id, flow_type = wfs.flow_type, sort_id = wfs.sort_id, is_self = wfs.is_self });
                            }
                        }
                    }
                }
                else
                {
                    // Workflows of other types add every distinct approver without access checks.
                    foreach (var e in wfsList.GroupBy(e => e.user_id))
                    {
                        var wfs = e.FirstOrDefault();
                        requestApprovals.Add(new WorkflowStep { status = "Pending", role = wfs.role_id, user_id = wfs.user_id, flow_type = wfs.flow_type, sort_id = wfs.sort_id, is_self = wfs.is_self });
                    }
                }

                if (requestApprovals.Count == 0)
                {
                    return null;
                }
                // Ascending sort_id, so the caller can treat the first element as the first
                // approver.
                return requestApprovals.OrderBy(x => x.sort_id).ToList();
            }catch(Exception e)
            {
                // Any failure above becomes null, which makes the caller delete the evaluation
                // request it just saved.
                return null;
            }

        }

    }
}
