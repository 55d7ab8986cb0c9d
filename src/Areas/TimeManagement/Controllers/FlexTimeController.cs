/*
 * Handles HTTP requests for flex time, where a user shifts minutes on one date as a late start,
 * early leave or extended shift, and balances them with makeup or compensation entries on other
 * dates. Creating a request checks it against holidays, earlier requests for the same date and the
 * makeup total, then saves it. It then builds approval rows from the workflow helper, or approves
 * the request at once and adjusts attendance when no workflow comes back. The approve and reject
 * endpoints resolve the caller's approval row and pass pending state on to the next role group. On
 * a final decision they rework attendance through the flex-time repository, or create check-ins
 * through the check-in helper where no attendance row exists. All endpoints share one
 * ApplicationDbContext, and SaveChanges is called after each stage, so earlier stages stay
 * persisted if a later one throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using WebApi.Models.DataModels.TimeRequests;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using WebApi.Models.ViewModels.ApprovalWorkFlow;
using WebApi.Models.ViewModels.TimeRequest;

namespace WebApi.Areas.TimeManagement.Controllers
{

    /// <summary>
    /// Every endpoint needs an authenticated caller and is routed under api/v1/FlexTime. The acting
    /// user's id is read from the injected ActiveUser, never from the request.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class FlexTimeController : ControllerBase
    {
        /// <summary>
        /// Single unit of work for all reads and writes; tracked changes reach the database only at
        /// each SaveChanges call.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly IApprovalWorkFlowHelper _approvalWorkFlowHelper;
        /// <summary>
        /// Holds the caller's id. Requests are created and owned under it, and approval rows are
        /// matched against it.
        /// </summary>
        private ActiveUser _activeUser;
        /// <summary>
        /// Provides paged listings and the two attendance adjusters. Both adjusters take a date
        /// range, the user id as a string and a target in hours.
        /// </summary>
        private IFlexTimeRepository _flexTimeRepository;
        /// <summary>
        /// Supplies a user's daily limit in hours for a given date, and a location start time used
        /// when the user has no own schedule.
        /// </summary>
        private IWorkScheduleRepositry _workScheduleRepository;
        /// <summary>
        /// Used to write a check-in/check-out pair when an approved extended shift or makeup day
        /// has no attendance row yet.
        /// </summary>
        private readonly ICheckinHelper _checkinHelper;
        public FlexTimeController(ApplicationDbContext context, IApprovalWorkFlowHelper approvalWorkFlowHelper, ActiveUser activeUser, IFlexTimeRepository flexTimeRepository,ICheckinHelper checkinHelper, IWorkScheduleRepositry workScheduleRepositry)
        {
            _context = context;
            _approvalWorkFlowHelper = approvalWorkFlowHelper;
            _activeUser = activeUser;
            _flexTimeRepository = flexTimeRepository;
            _checkinHelper = checkinHelper;
            _workScheduleRepository = workScheduleRepositry;
        }
        /// <summary>
        /// Returns the repository's paged result for the given status, search text and date range
        /// unchanged, as JSON.
        /// </summary>
        [HttpGet]
		#nullable enable
        public IActionResult GetUserAllRequests(string status, int pageNo = 1, int pageSize = 10, string? searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null)
        {
            return new JsonResult(_flexTimeRepository.Get(status, pageNo, pageSize, searchQuery, _date_from, _date_to));
        }
        #nullable restore
        /// <summary>
        /// Lists requests waiting at management level. The repository receives the caller's id from
        /// _activeUser along with status, paging, date, location, department, user and user-status
        /// filters.
        /// </summary>
        [HttpGet("PendingAtManagement")]
		#nullable enable
        public IActionResult ShowPendingRequestToUpperLevelManagement(int userId,string status, int pageNo = 1, int pageSize = 10, string? searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null, string? _location = null, string? _departments = null, string? _users = null, string? _user_status = null)
        {
            return new JsonResult(_flexTimeRepository.ShowPendingRequestToUpperLevelManagement(pageNo, pageSize, searchQuery, _date_from, _date_to, _activeUser.UserId, _location, _departments, _users, _user_status,status));
        }
        #nullable restore

        /// <summary>
        /// Creates a request for the caller. Validation failures return 400 before anything is
        /// written. After that the request row is saved first, then approvals or attendance
        /// changes, then the makeup rows.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> PostFlexTime([FromBody] FlexTimeDTO model)
        {
            if (ModelState.IsValid)

            {
                var isApproved = false;
                var TotalMakeUpCompensationsTime = 0;
                // Counts the caller's requests on the same calendar date that were not rejected;
                // pending and approved ones both block a new request. Converting through
                // ToShortDateString drops the time part, so 14:30 and 09:00 on one day compare as
                // equal.
                var sameDateRequestCount = _context.Flex_Time_Requests.Count(x=>x.user_id==_activeUser.UserId && x.date == Convert.ToDateTime(model.date.ToShortDateString()) && x.status != ApprovalStatus.Rejected);
                // Asks for the caller's holidays over a one-day range and reads the list stored
                // under the caller's id; any entry blocks the request.
                var holidayCount = RepositoryScope.Holidays(_context, new List<int> { _activeUser.UserId }, model.date.Date, model.date.Date)[_activeUser.UserId].Count;
                if (holidayCount > 0)
                    return BadRequest(new MessageResponse<string>("Can't Placed request on holiday."));
                if (sameDateRequestCount > 0)
                    return BadRequest(new MessageResponse<string>("Already Request Applied on Same Date."));
                // The makeup minutes must add up exactly to the requested minutes. For example, a
                // 30-minute late start with makeups of 20 and 10 passes, while 20 and 15 is
                // rejected.
                model.MakeUpCompensations.ForEach(e => TotalMakeUpCompensationsTime += e.minutes);
                
                if (TotalMakeUpCompensationsTime != model.minutes)
                    return BadRequest(new MessageResponse<string>("MakeUp Compensation Time Not Equal."));
                
                var obj = new Flex_Time_Request();
                obj.user_id = _activeUser.UserId;
                obj.type = model.type;
                obj.reason = model.reason;
                // Sign convention: late start and early leave are stored as negative minutes and
                // extended shift as positive ones. Model minutes of 45 with LateStart becomes -45.
                // Any other type leaves minutes at the entity's default.
                if (model.type == FlexTimeType.LateStart || model.type == FlexTimeType.EarlyLeave)
                {
                    obj.minutes = -model.minutes;
                }
                else if (model.type == FlexTimeType.ExtendedShift)
                {
                    obj.minutes = model.minutes;
                }
                obj.date = Convert.ToDateTime(model.date.ToShortDateString());
                // Unlocked, so the owner may still edit the request until an approver acts on it.
                obj.update_lock = false;
                _context.Flex_Time_Requests.Add(obj);
                // Saved at this point so the database assigns obj.id, which the approval and
                // makeup rows use as their foreign key.
                _context.SaveChanges();
                var FlexTimeRequestId = obj.id;
                var FirstRequestSendToId = 0;
                var FirstRequestSendToRoleId = 0;
                var SameRoleSendToId = new List<int>();
                // Null means no approver chain applies to the caller; the else branch then
                // approves the request immediately.
                List<WorkflowStep> result = await _approvalWorkFlowHelper.GenerateApprovalWorkFlow(_activeUser.UserId, Permissions.FLEX_TIME_REQUEST);
                if (result != null)
                {
                    // Find returns the entity tracked since the Add above, so the changes below go
                    // onto the same row.
                    var result2 = _context.Flex_Time_Requests.Find(FlexTimeRequestId);
                    FirstRequestSendToId = result.FirstOrDefault().user_id;
                    FirstRequestSendToRoleId = result.FirstOrDefault().role;
                    // The other approvers that share the first step's role become pending together
                    // with it. With steps (user 5, role 2), (user 7, role 2) and (user 9, role 3),
                    // the first approver is 5, this list is [7], and in chronological order 5 and
                    // 7 start pending while 9 waits.
                    SameRoleSendToId = result.Where(a => a.role == FirstRequestSendToRoleId && !(a.user_id == FirstRequestSendToId)).Select(s => s.user_id).ToList();
                    result.ForEach(e =>
                    {
                        var approval = new Flex_Time_Request_Approval();
                        approval.user_id = e.user_id;
                        approval.flex_time_request_id = FlexTimeRequestId;
                        approval.status = e.status;
                        approval.role_id = e.role;
                        // The flow type is read per step and written onto the request in every
                        // iteration, so the last step's type is the one that ends up stored.
                        // Chronological flow points pending_at at the first approver. All-at-once
                        // flow makes every row pending and leaves pending_at null.
                        if (e.flow_type == ApprovalFlowType.ChronologicalOrder)
                        {
                            if (e.user_id == FirstRequestSendToId)
                            {
                                approval.is_pending = true;
                            }
                            if (SameRoleSendToId != null)
                            {
                                if (SameRoleSendToId.Any(s => s == e.user_id))
                                {
                                    approval.is_pending = true;
                                }
                            }
                            result2.pending_at = FirstRequestSendToId;
                            result2.approval_flow_type = ApprovalFlowType.ChronologicalOrder;
                        }
                        else if (e.flow_type == ApprovalFlowType.AllAtOnce)
                        {
                            approval.is_pending = true;
                            result2.pending_at = null;
                            result2.approval_flow_type = ApprovalFlowType.AllAtOnce;
                        }
                        _context.Flex_Time_Request_Approvals.Add(approval);
					
                    });
                    // Marks the request Pending and saves it together with all approval rows
                    // queued above.
                    result2.status = ApprovalStatus.Pending;
                    _context.Entry(result2).State = EntityState.Modified;
                    _context.SaveChanges();
                    
                }
                else
                {
                    // Auto-approval path. isApproved also tells the makeup loop below to adjust
                    // attendance on the makeup dates.
                    isApproved=true;
                    var result2 = _context.Flex_Time_Requests.Find(FlexTimeRequestId);
                    result2.status = ApprovalStatus.Approved;
                    _context.SaveChanges();
                    // Attendance is touched only when the request was created on or after the date
                    // it concerns, that is, for today or a past day.
                    if (result2.created_date.Date >= result2.date.Date)
                    {
                        var attendance = _context.Attendance.Where(x => x.date.Date == result2.date.Date && x.user_id == result2.user_id).FirstOrDefault();
                        if (attendance != null)
                        {
                            if (result2.type == FlexTimeType.EarlyLeave || result2.type == FlexTimeType.LateStart)
                            {

                                // The target is the attendance row's daily limit in hours times
                                // 60, lowered by the shifted minutes. With a limit of 8 and -60
                                // minutes the target is 420; 450 worked minutes exceeds it, so
                                // attendance is cut down to 7 hours.
                                double TargetTime = attendance.daily_limit * 60 - Math.Abs(result2.minutes);

                                if (attendance.total_worked_min > TargetTime)
                                {
                                    _flexTimeRepository.SubtractOverTimefromAttandance(result2.date, result2.date, result2.user_id.ToString(),TargetTime/60);
                                }
                            }
                            else if (result2.type == FlexTimeType.ExtendedShift)
                            {

                                // The target is raised by the extra minutes and the added total is
                                // capped at it. With a limit of 8 and 60 minutes the target is
                                // 540: 470 worked gives 530, passed as 530/60 hours, while 500
                                // worked gives 560, capped to 540. Nothing happens within one
                                // minute of the target.
                                double TargetTime = attendance.daily_limit * 60 + Math.Abs(result2.minutes);
                                double minutesToBeAdded = attendance.total_worked_min + Math.Abs(result2.minutes);
                                if (attendance.total_worked_min < (TargetTime - 1))
                                {
                                    minutesToBeAdded = minutesToBeAdded >= TargetTime ? TargetTime : minutesToBeAdded;
                                    _flexTimeRepository.AddTimeToAttendanceIfLess(result2.date, result2.date, result2.user_id.ToString(), minutesToBeAdded / 60);
                                }
                            }
							_context.SaveChanges();
                        }
                    }
                }
                // Makeup rows carry the opposite sign to the request. Late start and early leave
                // makeups are positive and extended shift makeups are negative, so makeups of 20
                // and 10 for a -30 late start are stored as 20 and 10.
                model.MakeUpCompensations.ForEach(e =>
                {
                    var MakeUpCompensation = new Flex_Time_Request_Makeup_Compensations();
                    MakeUpCompensation.flex_time_request_id = FlexTimeRequestId;
                    MakeUpCompensation.user_id = _activeUser.UserId;
                    if (model.type == FlexTimeType.LateStart || model.type == FlexTimeType.EarlyLeave)
                    {
                        MakeUpCompensation.minutes = e.minutes;
                    }
                    else if (model.type == FlexTimeType.ExtendedShift)
                    {
                        MakeUpCompensation.minutes = -e.minutes;
                    }
                    MakeUpCompensation.date = Convert.ToDateTime(e.date.ToShortDateString());
                    MakeUpCompensation.compensations_type = e.compensations_type;
                    _context.Flex_Time_Request_Makeup_Compensations.Add(MakeUpCompensation);
                    
                    if(isApproved){
                        // On the auto-approved path only makeup dates up to today are applied,
                        // since later dates have no attendance yet. Rows marked deleted are
                        // ignored.
                        if (DateTime.Now.Date >= MakeUpCompensation.date.Date)
                        {
                            var attendance = _context.Attendance.Where(x => x.date.Date == MakeUpCompensation.date.Date && x.user_id == _activeUser.UserId && x.is_deleted==false).FirstOrDefault();
                            if (attendance != null)
                            {
                                //Makeup
                                if (MakeUpCompensation.compensations_type == FlexTimeMakeupType.After || MakeUpCompensation.compensations_type == FlexTimeMakeupType.Before)
                                {
                                    // Before and After makeups raise the target above the daily
                                    // limit by the makeup minutes and cap the added total at it.
                                    // Convert.ToInt32 rounds to whole minutes before the value is
                                    // turned into hours. With a limit of 8, 30 minutes and 400
                                    // worked, 430/60 hours are passed on.
                                    double TargetTime = attendance.daily_limit * 60 + Math.Abs(MakeUpCompensation.minutes);
                                    double minutesToBeAdded = attendance.total_worked_min + Math.Abs(MakeUpCompensation.minutes);
                                    if (attendance.total_worked_min < (TargetTime - 1))
                                    {
                                        minutesToBeAdded = minutesToBeAdded >= TargetTime ? Convert.ToInt32(TargetTime) : Convert.ToInt32(minutesToBeAdded);
                                        _flexTimeRepository.AddTimeToAttendanceIfLess(MakeUpCompensation.date, MakeUpCompensation.date, _activeUser.UserId.ToString(), minutesToBeAdded / 60);
                                    }
                                }//Compansation
                                else if (MakeUpCompensation.compensations_type == FlexTimeMakeupType.EarlyLeave || MakeUpCompensation.compensations_type == FlexTimeMakeupType.LateStart)
                                {
                                    // Early leave and late start compensation lowers the target
                                    // instead. With a limit of 8 and 30 minutes the target is 450,
                                    // and anything above that is trimmed back to 7.5 hours.
                                    double TargetTime = attendance.daily_limit * 60 - Math.Abs(MakeUpCompensation.minutes);
                                    if (attendance.total_worked_min > TargetTime)
                                    {
                                        _flexTimeRepository.SubtractOverTimefromAttandance(MakeUpCompensation.date, MakeUpCompensation.date, _activeUser.UserId.ToString(), TargetTime/60);
                                    }
                                }
							    _context.SaveChanges();
							}
                        }
                    }

                });
                // Persists the makeup rows. On the pending path this is their only save.
                _context.SaveChanges();
            }
            else
            {
                return ValidationProblem();
            }
            return Ok();
        }

        /// <summary>
        /// Lets the owner edit their own request. A request of another user answers like a missing
        /// one. Once an approver has acted, update_lock makes the call return 204 without any
        /// change.
        /// </summary>
        [HttpPut]
        public IActionResult PutFlexTime(int id, [FromBody] FlexTimeDTO model)
        {
            if (ModelState.IsValid)
            {
                var result = _context.Flex_Time_Requests.Find(id);
                if (result == null || result.user_id != _activeUser.UserId)
                {
                    return NotFound();
                }
                if (result.update_lock)
                {
                    return NoContent();
                }
                // Takes the minimum-hours span from the caller's first schedule row. With no
                // schedule row FirstOrDefault yields a zero TimeSpan, so any positive minutes
                // value throws below.
                var _schedule_time = (from s in _context.Schedules where s.user_id == _activeUser.UserId select s.schedule_min_hrs).FirstOrDefault();
                int _minutes = (int)_schedule_time.TotalMinutes;
                if (model.minutes > _minutes)
                {
                    // These checks throw exceptions carrying a code string instead of returning
                    // BadRequest as the create endpoint does. What the client receives depends on
                    // the application's exception handling.
                    throw new System.Exception("SCHEDULE_HOURS_LIMIT_EXCEEDED");
                }
                int TotalMakeUpCompensationsTime = 0;
                model.MakeUpCompensations.ForEach(e => TotalMakeUpCompensationsTime += e.minutes);
                if (TotalMakeUpCompensationsTime != model.minutes)
                {
                    throw new System.Exception("MAKEUP_COMPENSATION_TIME_NOT_EQUAL");
                }
                result.user_id = _activeUser.UserId;
                result.type = model.type;
                result.reason = model.reason;
                // Same sign convention as on create; any other type leaves the stored minutes
                // unchanged.
                if (model.type == FlexTimeType.LateStart || model.type == FlexTimeType.EarlyLeave)
                {
                    result.minutes = -model.minutes;
                }
                else if (model.type == FlexTimeType.ExtendedShift)
                {
                    result.minutes = model.minutes;
                }
                result.date = Convert.ToDateTime(model.date.ToShortDateString());
                _context.Entry(result).State = EntityState.Modified;
                _context.SaveChanges();
                // The old makeup rows are removed outright, not soft-deleted, and replaced by the
                // submitted ones. The removals and the new rows are committed together by the last
                // SaveChanges.
                var frequests = _context.Flex_Time_Request_Makeup_Compensations.Where(s => s.flex_time_request_id == id);
                foreach (var fd in frequests)
                {
                    _context.Flex_Time_Request_Makeup_Compensations.Remove(fd);
                }
                // New makeup rows follow the same opposite-sign rule as on create. Attendance is
                // not touched, because an editable request has not been acted on by any approver.
                model.MakeUpCompensations.ForEach(e =>
                {
                    var obj = new Flex_Time_Request_Makeup_Compensations();
                    obj.flex_time_request_id = id;
                    obj.user_id = _activeUser.UserId;
                    if (model.type == FlexTimeType.LateStart || model.type == FlexTimeType.EarlyLeave)
                    {
                        obj.minutes = e.minutes;
                    }
                    else if (model.type == FlexTimeType.ExtendedShift)
                    {
                        obj.minutes = -e.minutes;
                    }
                    obj.date = Convert.ToDateTime(e.date.ToShortDateString());
                    obj.compensations_type = e.compensations_type;
                    _context.Flex_Time_Request_Makeup_Compensations.Add(obj);
                });
                _context.SaveChanges();

            }
            else
            {
                return ValidationProblem();
            }
            return Ok();
        }
        /// <summary>
        /// Here id is an approval row id, not a request id. Only the caller's own pending row can
        /// be decided. A decision covers the caller's whole role group, then either hands the
        /// request to the next role group or finalizes it.
        /// </summary>
        [HttpPut("ApproveOrReject")]
		#nullable enable
        public IActionResult PutApproveOrReject(int id,string status,string? reason)
        {
            var IsAlredyPlacedRequest = false;
            var result = _context.Flex_Time_Request_Approvals.Find(id);
            if (result == null)
            {
                return NotFound();
            }
            var FlexTimeRequests = _context.Flex_Time_Requests.Find(result.flex_time_request_id);
            // A request that is no longer Pending, already approved or rejected, answers 404.
            if(FlexTimeRequests!=null){
                if(FlexTimeRequests.status!=ApprovalStatus.Pending){
                    return NotFound();
                }
            }
            // Any other caller, or a row already decided, gets 204 with no change.
            if (result.user_id == _activeUser.UserId && result.status == ApprovalStatus.Pending)
            {
                result.status = status;
                result.is_pending = false;
                result.reason = reason;
                // Locks the request against owner edits as soon as any approver acts.
                _context.Flex_Time_Requests.Find(result.flex_time_request_id).update_lock = true;
                _context.SaveChanges();
                // The caller's role groups the approvers: rows with this role belong to the
                // caller's level, and any other pending role is a later level.
                int currentUserRequestRoleID = (from u in _context.Users where u.user_id == _activeUser.UserId select u.role_id).FirstOrDefault();
                // With the caller at role 2 and pending rows (user 7, role 2), (user 9, role 3)
                // and (user 11, role 3), the next row found is user 9, the same-level list below
                // is [11], and result3 holds [7].
                var nextUserRequest = _context.Flex_Time_Request_Approvals.Where(s => s.flex_time_request_id == result.flex_time_request_id && (s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID)).FirstOrDefault();
                List<Flex_Time_Request_Approval>_sameLeveUserRequest = new List<Flex_Time_Request_Approval>();
                if (nextUserRequest != null)
                {
                    _sameLeveUserRequest = _context.Flex_Time_Request_Approvals.Where(s => (s.role_id == nextUserRequest.role_id && s.user_id != nextUserRequest.user_id) && s.flex_time_request_id == result.flex_time_request_id && (s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID)).ToList();
                }
                int id_next_user = 0;
                // Approvers who share the caller's role and are still pending get the caller's
                // status and reason, so one decision settles the whole role group. The row of the
                // next user is excluded from this.
                var result3 = _context.Flex_Time_Request_Approvals.Where(f => f.flex_time_request_id == result.flex_time_request_id && f.role_id == currentUserRequestRoleID && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected && f.user_id != _activeUser.UserId).ToList();
                if (result3 != null)
                {
                    if (nextUserRequest != null)
                    {
                        id_next_user = nextUserRequest.user_id;
                    }
                    foreach (var aff in result3)
                    {
                        if (id_next_user != aff.user_id)
                        {
                            aff.is_pending = false;
                            aff.status = status;
                            aff.reason = reason;
                        }
                    }
                    _context.SaveChanges();
                }
                // When a later role group remains, its rows become pending and the request stays
                // Pending. Chronological flow moves pending_at to that user, while all-at-once
                // flow keeps it null. The flag set here stops the final-approval block.
                if (nextUserRequest != null)
                {
                    nextUserRequest.is_pending = true;
                    if (_sameLeveUserRequest != null)
                    {
                        foreach (var _aff in _sameLeveUserRequest)
                        {
                            _aff.is_pending = true;
                        }
                    }
                    if (FlexTimeRequests.approval_flow_type == ApprovalFlowType.ChronologicalOrder)
                    {
                        FlexTimeRequests.pending_at = nextUserRequest.user_id;
                    }
                    _context.SaveChanges();
                    IsAlredyPlacedRequest = true;
                }
            }
            else
            {
                return NoContent();
            }
            if(status == Helpers.ApprovalStatus.Rejected){
                // A rejection finalizes the request even when later role groups exist. The daily
                // limit comes in hours. If the day's worked minutes exceed it, attendance is
                // trimmed back to it; 540 minutes is 9.0 hours, above 8, so it is cut to 8. A null
                // limit makes the comparison false, and nothing is trimmed.
                double? _shcedule_daily_limit = _workScheduleRepository.GetUserLimits(FlexTimeRequests.user_id, FlexTimeRequests.date.Date).daily;
                var _attencdance =  _context.Attendance.Where(x => x.is_deleted!=true && x.user_id == FlexTimeRequests.user_id && x.date.Date == FlexTimeRequests.date.Date).FirstOrDefault();
                if(_attencdance != null){
                    double total_minutes_conversion = Convert.ToDouble(_attencdance.total_worked_min) / 60;
                    if (total_minutes_conversion > _shcedule_daily_limit)
					{
						_flexTimeRepository.SubtractOverTimefromAttandance(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), Convert.ToDouble(_shcedule_daily_limit));
					}
				}
                // Each makeup date is trimmed against the same limit, which was read for the
                // request date.
                var makeups = _context.Flex_Time_Request_Makeup_Compensations.Where(x => x.flex_time_request_id == FlexTimeRequests.id).ToList();
                foreach (var makeup in makeups){
                    var attn = _context.Attendance.Where(x => x.is_deleted!=true && x.user_id == FlexTimeRequests.user_id && x.date.Date == makeup.date.Date).FirstOrDefault();
                    if(attn!=null){
                        double total_minutes_conversion = Convert.ToDouble(attn.total_worked_min) / 60;
					    if (total_minutes_conversion > _shcedule_daily_limit)
					    {
						    _flexTimeRepository.SubtractOverTimefromAttandance(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), Convert.ToDouble(_shcedule_daily_limit));
					    }
					}
                }
                // The stored reject_reason is replaced only when a reason was sent.
                FlexTimeRequests.status = Helpers.ApprovalStatus.Rejected;
                FlexTimeRequests.pending_at = null;
                if (reason != null)
                {
                    FlexTimeRequests.reject_reason = reason;
                }
                _context.SaveChanges(); 
            }
            // Runs only when no later role group is pending.
            if (!IsAlredyPlacedRequest && status == Helpers.ApprovalStatus.Approved)
            {
                //██████████┤  This is Main Section    ├██████████
                bool is_Valid = true;
                // As on create, the request date is handled only if it had come when the request
                // was created.
                if (FlexTimeRequests.created_date.Date >= FlexTimeRequests.date.Date)
                {
                    var attendance = _context.Attendance.Where(x => x.date.Date == FlexTimeRequests.date.Date && x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                    if (attendance != null)
                    {
                        // The target here is the schedule repository's daily limit in minutes, not
                        // attendance.daily_limit. Time above it is trimmed. An extended shift
                        // below it gets its minutes added, capped at the limit: with a limit of 8
                        // hours, 400 worked and 60 minutes, 460/60 hours are passed.
                        double target_time = _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , FlexTimeRequests.date.Date).daily * 60;
                        if(attendance.total_worked_min > target_time){
                            _flexTimeRepository.SubtractOverTimefromAttandance(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), target_time / 60);
                        } else if (FlexTimeRequests.type == FlexTimeType.ExtendedShift)
                        {
                            if(attendance.total_worked_min < (target_time-1)){
                                double minutesToBeAdded = attendance.total_worked_min + Math.Abs(FlexTimeRequests.minutes);
                                minutesToBeAdded = minutesToBeAdded >= target_time ? target_time : minutesToBeAdded; 
                                _flexTimeRepository.AddTimeToAttendanceIfLess(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), minutesToBeAdded / 60);
                            }
                        }
                        _context.SaveChanges();
                    }
                    else if(FlexTimeRequests.type == FlexTimeType.ExtendedShift)
                    {
                       //CheckIn here
                       var _schedule = _context.Schedules.Where(x => x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                       // With no attendance row, an extended shift becomes a check-in at the
                       // user's scheduled start time, falling back to the location start. Only the
                       // time of day of the parsed value is used. A start of 09:00 and 90 minutes
                       // gives 09:00 to 10:30 on the request date.
                       DateTime _schedule_start_time = DateTime.Parse(_schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(FlexTimeRequests.user_id));
                       TimeSpan ts = _schedule_start_time.TimeOfDay;
                       DateTime _date_time = FlexTimeRequests.date.Add(ts);
                       DateTime _date_time_checkout = _date_time.AddMinutes(FlexTimeRequests.minutes);
                       _checkinHelper.Add(_date_time,_date_time_checkout,FlexTimeRequests.user_id,0,0,0);
                    }
                }
                // Only makeups not marked deleted are applied, each when it was created on or
                // after its own date.
                var makeups = _context.Flex_Time_Request_Makeup_Compensations.Where(x => x.flex_time_request_id == FlexTimeRequests.id && x.is_deleted == false).ToList();
                if (makeups != null)
                {
                    foreach (var makeup in makeups)
                    {
                        if (makeup.created_date.Date >= makeup.date.Date)
                        {
                            var attendance = _context.Attendance.Where(x => x.date.Date == makeup.date.Date && x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                            if (attendance != null)
                            {
                                //Makeup
                                if (makeup.compensations_type == FlexTimeMakeupType.After || makeup.compensations_type == FlexTimeMakeupType.Before)
                                {
                                    // Before and After makeups raise attendance toward the daily
                                    // limit, capped at it.
                                    double target_time = _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60;
                                    if(attendance.total_worked_min < (target_time-1)){
                                        double minutesToBeAdded = attendance.total_worked_min + Math.Abs(makeup.minutes);
                                        minutesToBeAdded = minutesToBeAdded >= (target_time) ? target_time : minutesToBeAdded; 
                                        _flexTimeRepository.AddTimeToAttendanceIfLess(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), minutesToBeAdded / 60);
                                    }
                                }
                                // Regardless of makeup type, a day whose loaded worked minutes
                                // exceed the daily limit is trimmed back to that limit.
                                if (attendance.total_worked_min > (_workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60))
                                {
                                    _flexTimeRepository.SubtractOverTimefromAttandance(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60 / 60);
                                }
							    _context.SaveChanges();
                            }
						    //Makeup External days
						    else if (makeup.compensations_type == FlexTimeMakeupType.After || makeup.compensations_type == FlexTimeMakeupType.Before)
						    {
                                // A Before or After makeup on a day with no attendance row becomes
                                // a check-in at the scheduled start time, with the check-out
                                // makeup.minutes later.
                                var _schedule = _context.Schedules.Where(x => x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                                //CheckIn here
                                DateTime _schedule_start_time = DateTime.Parse(_schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(FlexTimeRequests.user_id));
                                TimeSpan ts = _schedule_start_time.TimeOfDay;
                                DateTime _date_time = makeup.date.Add(ts);
                                DateTime _date_time_checkout = _date_time.AddMinutes(makeup.minutes);
                                _checkinHelper.Add(_date_time, _date_time_checkout, FlexTimeRequests.user_id,0,0,0);
                            }
                        }
                    }
                }
                //█████████████████████████████████████████████████
                if (is_Valid)
                {
                    // Approval is committed last, after all attendance work, and pending_at is
                    // cleared.
                    FlexTimeRequests.status = Helpers.ApprovalStatus.Approved;
                    FlexTimeRequests.pending_at = null;
                    _context.SaveChanges();
                }
            }
            return Ok();
        }
		#nullable restore

		#nullable enable
        /// <summary>
        /// Applies one decision to a comma-separated list of approval ids, following the same steps
        /// as the single endpoint for each. Missing ids, requests no longer pending and rows not
        /// pending for the caller are skipped silently. A non-numeric entry throws, and ids handled
        /// before it stay saved.
        /// </summary>
        [HttpPut("BulkApproveOrReject")]
        public IActionResult PutBulkApproveOrReject(string ids, string status, string? reason)
        {
            var ids_array = ids.Split(",");
            int User_Id = _activeUser.UserId;
            foreach (var id in ids_array)
            {
                bool IsAlredyPlacedRequest = false;
                var result = _context.Flex_Time_Request_Approvals.Find(Convert.ToInt32(id));
                if (result != null)
                {
                    var FlexTimeRequests = _context.Flex_Time_Requests.Find(result.flex_time_request_id);
                    if(FlexTimeRequests != null && FlexTimeRequests.status != ApprovalStatus.Pending)
                        continue;
                    // Unlike the single endpoint, a row that is not the caller's pending one
                    // produces no response of its own; the loop just moves on.
                    if (result.user_id == User_Id && result.status == ApprovalStatus.Pending)
                    {
                        result.status = status;
                        result.is_pending = false;
                        result.reason = reason;
                        // Locks the request against owner edits, as in the single endpoint.
                        _context.Flex_Time_Requests.Find(result.flex_time_request_id).update_lock = true;
                        _context.SaveChanges();
                        int currentUserRequestRoleID = (from u in _context.Users where u.user_id == _activeUser.UserId select u.role_id).FirstOrDefault();
                        var nextUserRequest = _context.Flex_Time_Request_Approvals.Where(s => s.flex_time_request_id == result.flex_time_request_id && (s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID)).FirstOrDefault();
                        List<Flex_Time_Request_Approval> _sameLeveUserRequest = new List<Flex_Time_Request_Approval>();
                        if (nextUserRequest != null)
                        {
                            _sameLeveUserRequest = _context.Flex_Time_Request_Approvals.Where(s => (s.role_id == nextUserRequest.role_id && s.user_id != nextUserRequest.user_id) && s.flex_time_request_id == result.flex_time_request_id && (s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID)).ToList();
                        }
                        int id_next_user = 0;
                        // Still-pending peers of the caller's role receive the same status and
                        // reason, except the next user's row.
                        var result3 = _context.Flex_Time_Request_Approvals.Where(f => f.flex_time_request_id == result.flex_time_request_id && f.role_id == currentUserRequestRoleID && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected && f.user_id != _activeUser.UserId).ToList();
                        if (result3 != null)
                        {
                            if (nextUserRequest != null)
                            {
                                id_next_user = nextUserRequest.user_id;
                            }
                            foreach (var aff in result3)
                            {
                                if (id_next_user != aff.user_id)
                                {
                                    aff.is_pending = false;
                                    aff.status = status;
									aff.reason = reason;
                                }
                            }
                            _context.SaveChanges();
                        }
                        // A later role group keeps the request pending and sets the flag that
                        // skips final approval for this id only.
                        if (nextUserRequest != null)
                        {
                            nextUserRequest.is_pending = true;
                            if (_sameLeveUserRequest != null)
                            {
                                foreach (var _aff in _sameLeveUserRequest)
                                {
                                    _aff.is_pending = true;
                                }
                            }
                            if (FlexTimeRequests.approval_flow_type == ApprovalFlowType.ChronologicalOrder)
                            {
                                FlexTimeRequests.pending_at = nextUserRequest.user_id;
                            }
                            _context.SaveChanges();
                            IsAlredyPlacedRequest = true;
                        }
                        //██████████┤  This is Main Section    ├██████████
						if (status == Helpers.ApprovalStatus.Rejected)
						{
							// The rejection branch matches the single endpoint: trim the request
							// date and each makeup date to the daily limit, then mark the request
							// Rejected.
							double? _shcedule_daily_limit = _workScheduleRepository.GetUserLimits(FlexTimeRequests.user_id, FlexTimeRequests.date.Date).daily;
							var _attencdance = _context.Attendance.Where(x => x.is_deleted != true && x.user_id == FlexTimeRequests.user_id && x.date.Date == FlexTimeRequests.date.Date).FirstOrDefault();
							if (_attencdance != null)
							{
								double total_minutes_conversion = Convert.ToDouble(_attencdance.total_worked_min) / 60;
								if (total_minutes_conversion > _shcedule_daily_limit)
								{
									_flexTimeRepository.SubtractOverTimefromAttandance(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), Convert.ToDouble(_shcedule_daily_limit));
								}
							}
							var makeups = _context.Flex_Time_Request_Makeup_Compensations.Where(x => x.flex_time_request_id == FlexTimeRequests.id).ToList();
							foreach (var makeup in makeups)
							{
								var attn = _context.Attendance.Where(x => x.is_deleted != true && x.user_id == FlexTimeRequests.user_id && x.date.Date == makeup.date.Date).FirstOrDefault();
								if (attn != null)
								{
									double total_minutes_conversion = Convert.ToDouble(attn.total_worked_min) / 60;
									if (total_minutes_conversion > _shcedule_daily_limit)
									{
										_flexTimeRepository.SubtractOverTimefromAttandance(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), Convert.ToDouble(_shcedule_daily_limit));
									}
								}
							}
							FlexTimeRequests.status = Helpers.ApprovalStatus.Rejected;
							FlexTimeRequests.pending_at = null;
							if (reason != null)
							{
								FlexTimeRequests.reject_reason = reason;
							}
							_context.SaveChanges();
						}
						// Final approval for this id, with the same attendance and check-in
						// handling as the single endpoint.
						if (!IsAlredyPlacedRequest && status == Helpers.ApprovalStatus.Approved)
                        {
                            bool is_Valid = true;
                            if (FlexTimeRequests.created_date.Date >= FlexTimeRequests.date.Date)
                            {
                                var attendance = _context.Attendance.Where(x => x.date.Date == FlexTimeRequests.date.Date && x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                                if (attendance != null)
                                {
                                    double target_time = _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , FlexTimeRequests.date.Date).daily * 60;
                                    if(attendance.total_worked_min > target_time){
                                        _flexTimeRepository.SubtractOverTimefromAttandance(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), target_time / 60);
                                    } else if (FlexTimeRequests.type == FlexTimeType.ExtendedShift)
                                    {
                                        if(attendance.total_worked_min < (target_time-1)){
                                            double minutesToBeAdded = attendance.total_worked_min + Math.Abs(FlexTimeRequests.minutes);
                                            minutesToBeAdded = minutesToBeAdded >= target_time ? target_time : minutesToBeAdded; 
                                            _flexTimeRepository.AddTimeToAttendanceIfLess(FlexTimeRequests.date, FlexTimeRequests.date, FlexTimeRequests.user_id.ToString(), minutesToBeAdded / 60);
                                        }
                                    }
                                    _context.SaveChanges();
                                }
                                else if(FlexTimeRequests.type == FlexTimeType.ExtendedShift)
                                {
                                    //CheckIn here
                                    var _schedule = _context.Schedules.Where(x => x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                                    // Builds the check-in from the schedule start or location
                                    // start plus the request minutes when the request date has no
                                    // attendance row.
                                    DateTime _schedule_start_time = DateTime.Parse(_schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(FlexTimeRequests.user_id));
                                    TimeSpan ts = _schedule_start_time.TimeOfDay;
                                    DateTime _date_time = FlexTimeRequests.date.Add(ts);
                                    DateTime _date_time_checkout = _date_time.AddMinutes(FlexTimeRequests.minutes);
                                    _checkinHelper.Add(_date_time,_date_time_checkout,FlexTimeRequests.user_id,0,0,0);
                                }
                            }
                            var makeups = _context.Flex_Time_Request_Makeup_Compensations.Where(x => x.flex_time_request_id == FlexTimeRequests.id && x.is_deleted == false).ToList();
                            if (makeups != null){
                                foreach (var makeup in makeups)
                                {
                                    if (makeup.created_date.Date >=makeup.date.Date)
                                    {
                                        var attendance = _context.Attendance.Where(x => x.date.Date == makeup.date.Date && x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                                        if (attendance != null)
                                        {
                                            //Makeup
                                            if (makeup.compensations_type == FlexTimeMakeupType.After || makeup.compensations_type == FlexTimeMakeupType.Before)
                                            {


                                                double target_time = _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60;
                                                if(attendance.total_worked_min < (target_time-1)){
                                                    double minutesToBeAdded = attendance.total_worked_min + Math.Abs(makeup.minutes);
                                                    minutesToBeAdded = minutesToBeAdded >= target_time ? target_time : minutesToBeAdded; 
                                                    _flexTimeRepository.AddTimeToAttendanceIfLess(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), minutesToBeAdded / 60);
                                                }
                                            }
                                            // Any makeup day above the daily limit is trimmed to
                                            // it, whatever the makeup type.
                                            if (attendance.total_worked_min > (_workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60))
                                            {
                                                _flexTimeRepository.SubtractOverTimefromAttandance(makeup.date, makeup.date, FlexTimeRequests.user_id.ToString(), _workScheduleRepository.GetUserLimits( FlexTimeRequests.user_id , makeup.date.Date).daily * 60 / 60);
                                            }
								            _context.SaveChanges();
                                        }
                                        else if (makeup.compensations_type == FlexTimeMakeupType.After || makeup.compensations_type == FlexTimeMakeupType.Before)
                                        {
                                            // A Before or After makeup day without attendance gets
                                            // a check-in for its minutes at the scheduled start
                                            // time.
                                            var _schedule = _context.Schedules.Where(x => x.user_id == FlexTimeRequests.user_id).FirstOrDefault();
                                            //CheckIn here
                                            DateTime _schedule_start_time = DateTime.Parse(_schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(FlexTimeRequests.user_id));
                                            TimeSpan ts = _schedule_start_time.TimeOfDay;
                                            DateTime _date_time = makeup.date.Add(ts);
                                            DateTime _date_time_checkout = _date_time.AddMinutes(makeup.minutes);
                                            _checkinHelper.Add(_date_time,_date_time_checkout,FlexTimeRequests.user_id,0,0,0);
                                        }
                                    }
                                }
                                //█████████████████████████████████████████████████
                                if (is_Valid)
                                {
                                    // The Approved status is saved per id, so ids earlier in the
                                    // list stay approved if a later one fails.
                                    FlexTimeRequests.status = Helpers.ApprovalStatus.Approved;
                                    FlexTimeRequests.pending_at = null;
                                    _context.SaveChanges();
                                }
                            }
                        }
                    }
                }
            }
            return Ok();
        }
		#nullable restore

		#nullable enable
        /// <summary>
        /// Soft-deletes the caller's own request and all of its makeup rows. update_lock and status
        /// are not checked, and approval rows are left as they are.
        /// </summary>
        [HttpDelete]
        public IActionResult DeleteFlexTimeRequest(int id)
        {
            var result = _context.Flex_Time_Requests.Find(id);
            if (result == null || result.user_id != _activeUser.UserId)
            {
                return NotFound();
            }
            result.is_deleted = true;
            var result2 = _context.Flex_Time_Request_Makeup_Compensations.Where(e => e.flex_time_request_id == result.id).ToList();
            if (result2 != null)
            {
                foreach (var res in result2)
                {
                    res.is_deleted = true;
                }
            }
            _context.SaveChanges();
            return Ok();
        }
		#nullable restore

        /// <summary>
        /// Reports whether a row with this id exists; no is_deleted filter is applied.
        /// </summary>
        private bool FlexTimeIdExist(int id)
        {
            return _context.Flex_Time_Requests.Any(e => e.id == id);
        }

        /// <summary>
        /// Rejects a request outside the normal approval order, whatever its current status is, and
        /// then trims attendance to the daily limit.
        /// </summary>
        [HttpPost("ForceReject")]
        public IActionResult ForceReject([FromBody] ForceRejectDTO model)
        {
            var flexTimeRequest = _context.Flex_Time_Requests.Find(model.id);
            if (flexTimeRequest == null)
            {
                return NotFound();
            }
            // The caller's own approval row for this request, if there is one.
            var approvalRecord = _context.Flex_Time_Request_Approvals.Where(e => e.flex_time_request_id == model.id && e.user_id == _activeUser.UserId).FirstOrDefault();
            // Who is not an approver of the request may force reject it only with the update right on its
            // permission, and only a request of the same company.
            if (approvalRecord == null && !_context.ActiveUserMayUpdateFor((int)Permissions.FLEX_TIME_REQUEST, flexTimeRequest.user_id))
            {
                // Answers 403 when the caller is neither an approver nor entitled to update the
                // requester's records.
                return Forbid();
            }
            // A non-approver is recorded through a new Rejected approval row without a role, so
            // the rejection is traceable to them.
            if (approvalRecord == null)
            {
                var flexTimeRequestApproval = new Flex_Time_Request_Approval()
                {
                    user_id = _activeUser.UserId,
                    flex_time_request_id = model.id,
                    status = ApprovalStatus.Rejected,
                    reason = model.reason,
                    is_pending = false
                };
                _context.Entry(flexTimeRequestApproval).State = EntityState.Added;
            }
            else
            {
                approvalRecord.reason = model.reason;
                approvalRecord.status = ApprovalStatus.Rejected;
                _context.Entry(approvalRecord).State = EntityState.Modified;
            }
            // The request is marked Rejected whatever its status was, and any sent reason replaces
            // reject_reason.
            flexTimeRequest.status = ApprovalStatus.Rejected;
            flexTimeRequest.pending_at = null;
            if(model.reason != null)
            {
                flexTimeRequest.reject_reason = model.reason;
            }
            _context.Entry(flexTimeRequest).State = EntityState.Modified;
            _context.SaveChanges();
            // Unlike a normal rejection, the trim is called without checking worked minutes first,
            // for the request date and every makeup date. Each date uses its own daily limit,
            // converted from minutes back to hours.
            double target_tiime = _workScheduleRepository.GetUserLimits(flexTimeRequest.user_id, flexTimeRequest.date.Date).daily * 60;
            _flexTimeRepository.SubtractOverTimefromAttandance(flexTimeRequest.date,flexTimeRequest.date,flexTimeRequest.user_id.ToString(), target_tiime / 60);
            var makeups = _context.Flex_Time_Request_Makeup_Compensations.Where(x => x.flex_time_request_id == flexTimeRequest.id).ToList();
            foreach (var makeup in makeups){
                target_tiime = _workScheduleRepository.GetUserLimits(flexTimeRequest.user_id,makeup.date.Date).daily * 60;
                _flexTimeRepository.SubtractOverTimefromAttandance(makeup.date,makeup.date,flexTimeRequest.user_id.ToString(), target_tiime / 60);
            }
            return Ok();
        }
    }
}
