/*
 * Serves the evaluation HTTP API: request lists and reports from the evaluation repository,
 * approval of evaluation requests, manual evaluation requests, immediate evaluations and
 * evaluation categories. Approvals work on Evaluation_Request_Approvals rows that belong to one
 * Evaluation_Requests row. SaveCustomEvaluation creates those rows from the workflow helper's
 * steps. The two approval endpoints then mark the caller's row approved, pass the pending flag to
 * the next role and close the request once no other role is waiting. The approver is taken from
 * the injected ActiveUser, not from the body, and ApplicationDbContext saves after each step.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.ImmediateEvaluation;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using WebApi.Models.ViewModels.ApprovalWorkFlow;
using WebApi.Models.ViewModels.ImmediateEvaluation;
using Microsoft.OpenApi.Any;
using Nancy;
using WebApi.Models.DataModels.Evaluations;

namespace WebApi.Areas
{
    /// <summary>
    /// Every route sits under api/v1/Evaluation and needs an authenticated caller. ApiController
    /// makes model binding failures return an automatic 400 before an action body runs.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class EvaluationController : ControllerBase
    {

        /// <summary>
        /// AutoMapper instance kept from injection; none of the actions below call it.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IHttpContextAccessor _contextAccessor;

        /// <summary>
        /// Shared EF Core context; each action saves its own changes through it, often several
        /// times per request.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Builds the ordered approver steps that SaveCustomEvaluation turns into approval rows.
        /// </summary>
        private readonly IApprovalWorkFlowHelper _approvalWorkFlowHelper;
        /// <summary>
        /// The signed-in caller. Approval actions compare its UserId with an approval row's user_id
        /// before anything changes.
        /// </summary>
        private ActiveUser _activeUser;
        /// <summary>
        /// Holds the query logic for the list, report and result endpoints, which only shape its
        /// output.
        /// </summary>
        private IEvaluationRepository _evaluationRepository;

        /// <summary>
        /// All dependencies come from DI, and the controller stores them without checking or
        /// loading anything.
        /// </summary>
        public EvaluationController(ApplicationDbContext context, IMapper mapper, IApprovalWorkFlowHelper approvalWorkFlowHelper, ActiveUser activeUser, IEvaluationRepository evaluationRepository
            , IHttpContextAccessor contextAccessor)
        {
            this._context = context;
            this._mapper = mapper;
            _approvalWorkFlowHelper = approvalWorkFlowHelper;
            _activeUser = activeUser;
            _evaluationRepository = evaluationRepository;
          
            _contextAccessor = contextAccessor;

        }

        #region Get Evaluation Request 
        // GET Evaluation Requests
        [HttpGet]
        public IActionResult GetUserEvaluationAllRequests( string status, int pageNo = 1, int pageSize = 10, string searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null)

        {
            // Paging, free-text search, status and the optional date range are all applied in the
            // repository; the controller returns its result as JSON unchanged.
            var data = _evaluationRepository.Get(status, pageNo, pageSize, searchQuery, _date_from, _date_to);

            return new JsonResult(data);
        }
        /// <summary>
        /// Lists requests waiting on upper management, with the same paging and search arguments as
        /// the general list.
        /// </summary>
        [HttpGet("EvaluationPendingAtManagement")]
        //Upper Management
        public IActionResult PendingAtManagementLevel(int pageNo = 1, int pageSize = 10, string searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null)

        {
            var data = _evaluationRepository.ShowPendingEvaluationRequestToUpperLevelManagement(pageNo, pageSize, searchQuery, _date_from, _date_to);

            return new JsonResult(data);
        }



        /// <summary>
        /// Approves one approval row for the caller and moves the workflow on. With rows A and B of
        /// role 3 and C of role 5, all pending, A approving marks A and B approved, flags C as
        /// pending and keeps the request open. When C approves later, no pending row of another
        /// role is left, so the request itself becomes Approved.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> PostEvaluationApprovalResult([FromBody] Evaluation_ApprovalData value)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // A null body or id 0 skips all work and falls through to the final Ok.
                    if (value is not null && !value.id.Equals(0))
                    {
                        bool HasAnyPendingApprovals = false;

                        // value.id is the primary key of an Evaluation_Request_Approvals row, not
                        // of the evaluation request.
                        var approvalData = _context.Evaluation_Request_Approvals.Find(value.id);
                        if (approvalData is null)
                        {
                            return NotFound();
                        }
                        var EvaluationRequests = _context.Evaluation_Requests.Find(approvalData.evaluation_request_id);
                        if (EvaluationRequests is null)
                        {
                            return NotFound();
                        }

                        // Only the user the row is assigned to may act on it, and only while it is
                        // still Pending; anything else returns 204 with no change.
                        if (approvalData.user_id == _activeUser.UserId && approvalData.status == ApprovalStatus.Pending)
                        {
                            approvalData.is_pending = false;
                            approvalData.status = ApprovalStatus.Approved;
                            // The caller's own row is saved as approved before the next approver
                            // is looked up, so the search below no longer sees it as pending.
                            _context.SaveChanges();

                            //fetch user role id
                            int currentUserRequestRoleID = _context.Users.Where(u => u.user_id == _activeUser.UserId).Select(s => s.role_id).FirstOrDefault();
                            // The next approver is any still-pending row of this request whose
                            // role differs from the caller's role. No ordering is applied, so the
                            // database decides which one comes first.
                            var nextUserRequest = _context.Evaluation_Request_Approvals.Where(s => s.evaluation_request_id == approvalData.evaluation_request_id
                            && s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID
                            ).FirstOrDefault();


                            var nextUserRequestForSameRole = new List<Evaluation_Request_Approvals>();
                            if (nextUserRequest is not null)
                            {
                                // Other users who share the next approver's role are flagged
                                // together with that approver so any of them can act.
                                nextUserRequestForSameRole = _context.Evaluation_Request_Approvals.Where(s => s.role_id == nextUserRequest.role_id
                                                            && s.user_id != nextUserRequest.user_id && s.evaluation_request_id == approvalData.evaluation_request_id &&
                                                             s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).ToList();
                            }

                            var nextUserId = 0;

                            //Upper management whether any other similar users is there or not
                            var currentUserRole = _context.Evaluation_Request_Approvals.Where(f => f.evaluation_request_id == approvalData.evaluation_request_id
                                                   && f.role_id == currentUserRequestRoleID && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected
                                                    && f.user_id != _activeUser.UserId
                            ).ToList();


                            if (currentUserRole is not null)
                            {
                                if (nextUserRequest is not null)
                                {
                                    nextUserId = nextUserRequest.user_id;
                                }

                                foreach (var item in currentUserRole)
                                {
                                    // A colleague row is left alone only if its user is the one
                                    // chosen as next approver.
                                    if (nextUserId != item.user_id)
                                    {
                                        item.is_pending = false;
                                        item.status = ApprovalStatus.Approved;
                                    }
                                }
                                _context.SaveChanges();
                            }


                            // Records the caller's approval text. The result is Pending while
                            // another role is still waiting, and Approved when the caller was the
                            // last one.
                            var evaluationApprovalResult = new Evaluation_Approval_Results();
                            evaluationApprovalResult.user_id = _activeUser.UserId;
                            evaluationApprovalResult.result = value.result;
                            evaluationApprovalResult.evaluation_approval_id = approvalData.id;
                            evaluationApprovalResult.is_pending = nextUserRequest is not null ? true : false;
                            evaluationApprovalResult.status = nextUserRequest is null ? ApprovalStatus.Approved : ApprovalStatus.Pending;
                            _context.Evaluation_Approval_Results.Add(evaluationApprovalResult);
                            _context.SaveChanges();

                            if (nextUserRequest is not null)
                            {
                                nextUserRequest.is_pending = true;

                                if (nextUserRequestForSameRole is not null)
                                {
                                    foreach (var item in nextUserRequestForSameRole)
                                    {
                                        item.is_pending = true;
                                    }
                                }

                                // Only chronological flows track a single pending_at user;
                                // all-at-once flows leave it as set at creation.
                                if (EvaluationRequests.approval_flow_type == ApprovalFlowType.ChronologicalOrder)
                                {
                                    EvaluationRequests.pending_at = nextUserRequest.user_id;
                                }
                                _context.SaveChanges();
                                HasAnyPendingApprovals = true;

                            }
                        }
                        else
                        {
                            return NoContent();
                        }

                        // Reached only after the caller approved and no other role is pending,
                        // which finishes the whole request.
                        if (!HasAnyPendingApprovals)
                        {
                            EvaluationRequests.status = ApprovalStatus.Approved;
                            EvaluationRequests.pending_at = null;
                            _context.SaveChanges();
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any exception becomes a generic 500 body; earlier SaveChanges calls in the
                    // action remain committed.
                    return StatusCode(500, new { error = "some error occured." });
                }
            }
            else
            {
                return ValidationProblem();
            }
            return Ok();

        }

        /// <summary>
        /// Converts seconds since the Unix epoch, fractions included, to a UTC DateTime. For
        /// example, 1.5 becomes 15,000,000 ticks (TicksPerSecond is 10,000,000), which is 1.5
        /// seconds past the epoch. Negative input gives times before the epoch.
        /// </summary>
        public static DateTime UnixTimestampToDateTime(double unixTime)
        {
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            long unixTimeStampInTicks = (long)(unixTime * TimeSpan.TicksPerSecond);
            return new DateTime(unixStart.Ticks + unixTimeStampInTicks, System.DateTimeKind.Utc);
        }
           
        #endregion


        #region Questions For Evaluation Requests
        //Evaluation question answer deatils
        [HttpGet("GetRequestQuestions")]
        public IActionResult GetRequestQuestions(int requestID)
        {
            try
            {
                // Ids of zero or below return 404 before any query runs.
                if (requestID > 0)
                {
                    
                    var evaData = _context.Evaluation_Requests.Where(e => e.id == requestID).FirstOrDefault();
                    // Questions come from the template linked to the request, not from the request
                    // itself.
                    var questions = _context.Evaluation_Templates_Questions.Where(que => que.evaluation_template_id == evaData.evaluation_template_id);
                    // Each question carries its options, loaded by a separate query per question.
                    var data = questions.Select(que => new
                    {
                        question = que.question,
                        evaluation_template_id = evaData.evaluation_template_id,
                        question_type = que.type,
                        text_value = que.text_value,
                        question_option = _context.Evaluation_Templates_Options.Where(o => o.evaluation_template_question_id == que.id).ToList()
                    }).ToList();

                    return new JsonResult(data);
                }
                else
                {
                    return NotFound();
                }
            }
            catch (System.Exception ex)
            {
            }
            // Only reached after an exception, since both branches in the try return.
            return StatusCode(500, new { error = "some error occured." });

        }

        #endregion
        #region EvaluationsReport
        [HttpGet("Report")]
        public async Task<IActionResult> Report([FromServices] ActiveUser activeUser,
           [FromQuery] int pageNo = 1, [FromQuery] int pageSize = 10, [FromQuery] string _location = "", [FromQuery] string _departments = "", [FromQuery] string _user_status = "", [FromQuery] string _request_status = "", [FromQuery] string _request_type = "", [FromQuery] string _date_from = null, [FromQuery] string _date_to = null, string _users = null)
        {
            // Tenant scoping comes from the caller's company_key; all other filters are passed
            // through as raw query strings.
            var data = await _evaluationRepository.GetReport(activeUser.company_key, pageNo, pageSize, _location, _departments, _user_status, _request_status, _request_type, _date_from, _date_to, _users);
        
            // The repository rows are copied field by field into an anonymous shape. total_records
            // is repeated on each row so the client can page.
            var Reports = data.Select(s => new
            {
             user_name = s.user_name,
             role = s.role,
             user_photo = s.user_photo,
             evaluation_date = s.evaluation_date,
             evaluation_type = s.evaluation_type,
             status = s.status,
             user_doj = s.user_doj,
             pending_at = s.pending_at,
             approved_by = s.approved_by,
             template_questions = s.template_questions,
             total_records = s.total_records
             }).ToList();


            return new JsonResult(Reports);

        }

        #endregion

        #region Get Evaluation Approval Result
        [HttpGet("GetApprovedRequestResult")]
        public IActionResult GetApprovedRequestResult(int resultID,int user_id)
        {
            try
            {
                // Returns the stored scored result row, or a JSON null when none has that id; ids
                // of zero or below return 404.
                if (resultID > 0)
                {

                    var result = _context.Evaluation_Approval_Results_2.Where(ear => ear.id == resultID).FirstOrDefault();

                    return new JsonResult(result);
                }
                else
                {
                    return NotFound();
                }
            }
            catch (System.Exception ex)
            {
            }
            return StatusCode(500, new { error = "some error occured." });

        }

        /// <summary>
        /// Runs the same approval steps as PostEvaluationApprovalResult, but stores a scored result
        /// (counts, marks, points, answers) for the approval row. It then returns that user's
        /// refreshed evaluation record.
        /// </summary>
        [HttpPost("PendingEvaluationTemplate")]
        public async Task<IActionResult> PendingEvaluationTemplate([FromServices] ActiveUser activeUser,[FromBody] Evaluation_Approval_ResultModel resultData)
        {


           
            try
            {


                // A null body skips everything and returns an empty 200.
                if (resultData is not null)
                {
                  
                       bool HasAnyPendingApprovals = false;

                        // evaluation_approval_id in the body selects the approval row, and the
                        // caller must own it and it must still be Pending.
                        var approvalData = _context.Evaluation_Request_Approvals.Find(resultData.evaluation_approval_id);
                        if (approvalData is null)
                        {
                            return NotFound();
                        }
                        var EvaluationRequests = _context.Evaluation_Requests.Find(approvalData.evaluation_request_id);
                        if (EvaluationRequests is null)
                        {
                            return NotFound();
                        }

                        if (approvalData.user_id == _activeUser.UserId && approvalData.status == ApprovalStatus.Pending)
                        {
                            approvalData.is_pending = false;
                            approvalData.status = ApprovalStatus.Approved;
                            _context.SaveChanges();

                            //fetch user role id
                            int currentUserRequestRoleID = _context.Users.Where(u => u.user_id == _activeUser.UserId).Select(s => s.role_id).FirstOrDefault();
                            // Same next-approver search as the other approval endpoint: any
                            // pending row of this request whose role differs from the caller's
                            // role.
                            var nextUserRequest = _context.Evaluation_Request_Approvals.Where(s => s.evaluation_request_id == approvalData.evaluation_request_id
                            && s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID
                            ).FirstOrDefault();


                            var nextUserRequestForSameRole = new List<Evaluation_Request_Approvals>();
                            if (nextUserRequest is not null)
                            {
                                nextUserRequestForSameRole = _context.Evaluation_Request_Approvals.Where(s => s.role_id == nextUserRequest.role_id
                                                            && s.user_id != nextUserRequest.user_id && s.evaluation_request_id == approvalData.evaluation_request_id &&
                                                             s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).ToList();
                            }

                            var nextUserId = 0;

                            //Upper management whether any other similar users is there or not
                            var currentUserRole = _context.Evaluation_Request_Approvals.Where(f => f.evaluation_request_id == approvalData.evaluation_request_id
                                                   && f.role_id == currentUserRequestRoleID && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected
                                                    && f.user_id != _activeUser.UserId
                            ).ToList();


                            if (currentUserRole is not null)
                            {
                                if (nextUserRequest is not null)
                                {
                                    nextUserId = nextUserRequest.user_id;
                                }

                                foreach (var item in currentUserRole)
                                {
                                    if (nextUserId != item.user_id)
                                    {
                                        item.is_pending = false;
                                        item.status = ApprovalStatus.Approved;
                                    }
                                }
                                _context.SaveChanges();
                            }


                            // Stores the scores exactly as the client computed them; nothing is
                            // recalculated here.
                            var evaluationApprovalResult = new Evaluation_Approval_Results_2
                            {
                                evaluation_approval_id = resultData.evaluation_approval_id,
                                total_questions_count = resultData.total_questions_count,
                                answered_questions_count = resultData.answered_questions_count,
                                skipped_questions_count = resultData.skipped_questions_count,
                                given_questions_total_marks = resultData.given_questions_total_marks,
                                given_points = resultData.given_points,
                                points_average = resultData.points_average,
                                answers = resultData.answers,
                                user_id = _activeUser.UserId
                            };
                            _context.Evaluation_Approval_Results_2.Add(evaluationApprovalResult);

                            // The result row must be saved before the next approver is flagged,
                            // matching the order used in PostEvaluationApprovalResult.
                            await _context.SaveChangesAsync();


                            if (nextUserRequest is not null)
                            {
                                nextUserRequest.is_pending = true;

                                if (nextUserRequestForSameRole is not null)
                                {
                                    foreach (var item in nextUserRequestForSameRole)
                                    {
                                        item.is_pending = true;
                                    }
                                }

                                if (EvaluationRequests.approval_flow_type == ApprovalFlowType.ChronologicalOrder)
                                {
                                    EvaluationRequests.pending_at = nextUserRequest.user_id;
                                }
                                _context.SaveChanges();
                                HasAnyPendingApprovals = true;

                            }
                        }
                        else
                        {
                            return NoContent();
                        }

                        // When no other role is waiting, the request is closed and pending_at
                        // cleared.
                        if (!HasAnyPendingApprovals)
                        {
                            EvaluationRequests.status = ApprovalStatus.Approved;
                            EvaluationRequests.pending_at = null;
                            _context.SaveChanges();
                        }


                        // Reloads the evaluated user's records after the approval so the response
                        // reflects the new status and approver.
                        var data = await _evaluationRepository.GetEvaluationResult(activeUser.company_key, activeUser.UserId, resultData.user_id.ToString());


                        var Reports = data.Select(s => new
                        {
                            user_name = s.user_name,
                            role = s.role,
                            user_photo = s.user_photo,
                            evaluation_date = s.evaluation_date,
                            evaluation_type = s.evaluation_type,
                            status = s.status,
                            user_doj = s.user_doj,
                            pending_at = s.pending_at,
                            approved_by = s.approved_by,
                            template_questions = s.template_questions,
                            total_records = s.total_records
                        }).ToList();

                        // Only the last row of the repository result is returned, or null when it
                        // is empty.
                        var result = Reports.LastOrDefault();

                            
                        return Ok(result);

                    }
            }
            catch (Exception ex)
            { 
                
                return StatusCode(500, new { error = "some error occured." });
            
            }

            return Ok();
        }


        #endregion


        #region Immediate Evaluation

        //GET Methods For Immediate Evaluation


        [HttpGet("GetAllUserforImmediateEvaluation")]
        public IActionResult GetAllUserforImmediateEvaluation( string _user_status,int pageNo = 1, int pageSize = 10,
            string _location = null, string _departments = null, string _users = null)
        {
         
            // The fixed first argument, 20 here and 47 in the schedule endpoint, is the only
            // difference between the two user lists.
            var data = _evaluationRepository.GetImmediateEvalUsers(20, _user_status, pageNo, pageSize, _location, _departments, _users);

            return new JsonResult(data);
        }


        [HttpGet("GetAllUserforScheduleEvaluation")]
        public IActionResult GetAllUserforScheduleEvaluation( string _user_status, int pageNo = 1, int pageSize = 10,
            string _location = null, string _departments = null, string _users = null)
        {
            var data = _evaluationRepository.GetImmediateEvalUsers(47, _user_status, pageNo, pageSize, _location, _departments, _users);

            return new JsonResult(data);
        }


        //Post Methods For Immediate Evaluation
        [HttpPost("AddImmediateEvalauation")]
        public IActionResult AddImmediateEvalauation(ImmediateEvaluationModel data)
        {
            // With an invalid model or a null body nothing is stored, yet the action still falls
            // through to Ok.
            if (ModelState.IsValid)
            {
                try
                {
                    if (data is not null)
                    {
                        // score, reason and category come straight from the client; the row is
                        // saved at once.
                        var iEval = new Immediate_Evaluation { user_id = data.user_id, score = data.score, reason = data.reason,category_id=data.category_id };
                        _context.Immediate_Evaluation.Add(iEval);
                        _context.SaveChanges();

                    }
                }
                catch (Exception ex)
                {
                    return StatusCode(500, new { error = "some error occured." });
                }
            }
            return Ok();
        }




        //PUT Methods Immediated Evaluation
        [HttpPut("DeleteImmediateEvaluation")]
        public IActionResult DeleteImmediateEvaluation(int id)
        {
            try
            {
                if (id > 0)
                {

                    var evaluation = _context.Immediate_Evaluation.Where(x => x.id == id).FirstOrDefault();

                    // Missing ids and ids of zero or below return a JSON error body with the
                    // default 200 status, not a 404.
                    if (evaluation is null)
                        return new JsonResult(new { error = "No Record Found" });

                    evaluation.is_deleted = true;
                    _context.SaveChanges();


                    return Ok();
                }
                else
                {
                    return new JsonResult(new { error = "id must be grater than zero" });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "some error occured." });

            }
        }



        /// <summary>
        /// Creates a Manual evaluation request for user_id on the given date, then builds its
        /// approval rows from the user's workflow. If no workflow exists, the request is removed
        /// again.
        /// </summary>
        [HttpPost("SaveCustomEvaluation")]
        public async Task<IActionResult> SaveCustomEvaluation(int user_id, DateTime evaluation_date)
        {
            try
            {
                int evaluationID = 0;
                // DateTime.MinValue is the unbound default, so a missing date is rejected here
                // together with user_id values of zero or below.
                if (user_id > 0 && evaluation_date != DateTime.MinValue)
                {
                    Evaluation_Requests objEvaluation = new Evaluation_Requests();
                    objEvaluation.user_id = user_id;
                    objEvaluation.evaluation_date = evaluation_date;
                    objEvaluation.evaluation_template_id = 1;
                    objEvaluation.status = "Pending";
                    objEvaluation.type = "Manual";
                    objEvaluation.is_probation = false;
                    _context.Evaluation_Requests.Add(objEvaluation);
                    // Saved first so that the generated id exists for the approval rows that point
                    // to it.
                    _context.SaveChanges();
                    evaluationID = objEvaluation.id;

                    // This is handling for finding the sender
                    int FirstRequestSendToId = 0;
                    int FirstRequestSendToRoleId = 0;
                    var SameRoleSendToId = new List<int>();



                    // Steps describe the approvers for the EVALUATIONS permission, each with a
                    // user, role, status, sort order, self flag and flow type.
                    var steps = await _approvalWorkFlowHelper.GenerateApprovalWorkFlow(user_id, Permissions.EVALUATIONS);
                    if (steps is not null)
                    {
                        // The self flag is read from the first step only.
                        bool is_selfCheck = steps.Select(x => x.is_self).FirstOrDefault();
                        var result = _context.Evaluation_Requests.Find(evaluationID);

                        // The first approver and their role are taken from the helper's order
                        // before the list is sorted by sort_id.
                        FirstRequestSendToId = steps.FirstOrDefault().user_id;
                        FirstRequestSendToRoleId = steps.FirstOrDefault().role;
                        steps = steps.OrderBy(x => x.sort_id).ToList();

                        // Other approvers who share the first approver's role will be flagged
                        // pending together with them.
                        SameRoleSendToId = steps.Where(a => a.role == FirstRequestSendToRoleId && a.user_id != FirstRequestSendToId).Select(s => s.user_id).ToList();

                        // END
                        if (is_selfCheck)
                        {
                            var approvalData = new Evaluation_Request_Approvals();

                            approvalData.user_id = user_id;
                            approvalData.evaluation_request_id = evaluationID;
                            approvalData.status = "Pending";
                            approvalData.is_pending = true; ;
                            _context.Evaluation_Request_Approvals.Add(approvalData);
                            _context.SaveChanges();
                        }

                        steps.ForEach(e =>
                        {
                            var approvalData = new Evaluation_Request_Approvals();

                            approvalData.user_id = e.user_id;
                            approvalData.evaluation_request_id = evaluationID;
                            approvalData.status = e.status;
                            approvalData.role_id = e.role;

                            // Chronological example: steps X and Y of role 2 and Z of role 4, with
                            // X first and no self step. X and Y get is_pending, Z does not, and
                            // pending_at becomes X.
                            if (e.flow_type == ApprovalFlowType.ChronologicalOrder)
                            {
                                if (e.user_id == FirstRequestSendToId && !is_selfCheck)
                                {
                                    approvalData.is_pending = true;
                                }

                                if (SameRoleSendToId is not null)
                                {
                                    if (!is_selfCheck && SameRoleSendToId.Any(s => s == e.user_id))
                                    {
                                        approvalData.is_pending = true;
                                    }
                                }

                                result.pending_at = FirstRequestSendToId;
                                result.approval_flow_type = ApprovalFlowType.ChronologicalOrder;
                            }
                            else if (e.flow_type == ApprovalFlowType.AllAtOnce)
                            {
                                // All-at-once flows flag every approver as pending at the same
                                // time and track no single pending_at user.
                                approvalData.is_pending = true;
                                result.pending_at = null;
                                result.approval_flow_type = ApprovalFlowType.AllAtOnce;
                            }

                            _context.Evaluation_Request_Approvals.Add(approvalData);
                            _context.SaveChanges();
                        });

                        // After the loop, pending_at is recomputed from the flow type of the last
                        // step, so a mixed list ends with the last step's flow.
                        result.status = "Pending"; ;
                        result.pending_at = result.approval_flow_type == ApprovalFlowType.AllAtOnce ? null : FirstRequestSendToId;
                        _context.SaveChanges();

                    }
                    else
                    {
                        // Without workflow steps the just-saved request is deleted, so no request
                        // without approvers is left behind.
                        _context.Evaluation_Requests.Remove(objEvaluation);
                        _context.SaveChanges();
                        return BadRequest(new { error = "no approval workflow for this user." });
                    }

                }
                else
                {
                    return BadRequest(new { error = "please provide proper user_id and date." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "some error occured." });
            }
            return Ok();
        }

        #endregion

        #region Category Manage
        [HttpGet("CategoryList")]
        public async Task<IActionResult> CategoryList()
        {
            // Soft-deleted categories are left out; rows whose is_deleted is null still count as
            // active.
            var cats = _context.Category.Where(c => c.is_deleted != true).Select(c => new
            {
                id = c.category_id,
                name = c.category_name
            }).ToList();

            return new JsonResult(cats);  
        }

        [HttpPost("CreateCategory")]
        public async Task<IActionResult> CreateCategory(string name)
        {
            // Duplicate names are matched case-insensitively among non-deleted categories only, so
            // a deleted name can be created again.
            var c = _context.Category.Where(e => e.category_name.ToLower() == name.ToLower() && e.is_deleted == false).FirstOrDefault();
            if (c != null)
            {
                // Failures return their status inside the JSON body while the HTTP status stays
                // 200.
                return new JsonResult(new { status = 400, message = "Category Already Exists" });
            }
            var cat = new Category()
            {
                category_name = name,
                is_deleted = false
            };
            _context.Category.Add(cat);
            _context.SaveChanges();

            return new JsonResult(new { status = 200, message = "Category created successfully" });
        }

        [HttpPut("UpdateCategory")]
        public async Task<IActionResult> UpdateCategory(int id,string name)
        {
            // The duplicate check skips the category being renamed, so changing only the letter
            // case of its name is allowed.
            var c2 = _context.Category.Where(e => e.category_name.ToLower() == name.ToLower() && e.category_id !=id && e.is_deleted == false).FirstOrDefault();
            if (c2 != null)
            {
                return new JsonResult(new { status = 400, message = "Category exist with this name" });
            }
            // The lookup ignores is_deleted, so a soft-deleted category can still be renamed.
            var c = _context.Category.Where(e => e.category_id==id).FirstOrDefault();
            if (c == null)
            {
                return new JsonResult(new { status = 404, message = "Category Not Found" });
            }
            c.category_name = name;
            _context.Entry(c).State = EntityState.Modified;
            _context.SaveChanges();

            return new JsonResult(new { status = 200, message = "Category updated successfully" });
        }

        [HttpPut("DeleteCategory")]
        public async Task<IActionResult> DeleteCategory(int id)
        {
            var c = _context.Category.Where(e => e.category_id==id).FirstOrDefault();
            if (c == null)
            {
                return new JsonResult(new { status = 404, message = "Category Not Found" });
            }
            // Soft delete: the row stays and only is_deleted is set, which hides it from
            // CategoryList.
            c.is_deleted = true;
            _context.Entry(c).State = EntityState.Modified;
            _context.SaveChanges();

            return new JsonResult(new { status = 200, message = "Category updated successfully" });

        }
        #endregion
    }
}
