/*
 * Serves the authenticated caller's overtime requests: listing them, creating, editing,
 * soft-deleting, approving or rejecting them one at a time or in bulk, and force-rejecting them. A
 * new request is refused on a payroll-locked date, a holiday or a date that already has a live
 * request. Otherwise it is saved first so its generated id exists, and then one approval row is
 * written per workflow step. An approval or rejection closes the caller's role level and moves the
 * pending flag to the next role. Once no other role has a pending row, an approval adjusts
 * attendance or creates a checkin, while a rejection subtracts overtime from attendance. All state
 * lives in the shared EF context, and the injected ActiveUser identifies both the request owner
 * and the approver.
 */
using System.Threading.Tasks;
using System.Data;
using System.Linq;
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Helpers;
using WebApi.Helpers.Helper;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.TimeRequests;
using WebApi.Models.ViewModels;
using WebApi.Models.ViewModels.ApprovalWorkFlow;
using WebApi.Models.ViewModels.TimeRequest;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas.TimeManagement.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, and the routes resolve under api/v1/OverTime.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class OverTimeController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        private readonly IApprovalWorkFlowHelper _approvalWorkFlowHelper;
        /// <summary>
        /// The caller's identity: UserId is the owner on create, edit and delete and the approver
        /// on approve and reject, and company_key is sent as the tenant to the holiday procedure.
        /// </summary>
        private ActiveUser _activeUser;
        private readonly ICheckinHelper _checkinHelper;
        private IOverTimeRepository _overTimeRepository;
        private IWorkScheduleRepositry _workScheduleRepository;
        /// <summary>
        /// Runs stored procedures with Dapper parameters; this controller uses it only for the
        /// holiday lookup when a request is created.
        /// </summary>
        private ISP_Call _sp_Call;

        public OverTimeController(ApplicationDbContext context,
            ActiveUser activeUser,
            IApprovalWorkFlowHelper approvalWorkFlowHelper,
            IOverTimeRepository overTimeRepository,
            ICheckinHelper checkinHelper,
            IWorkScheduleRepositry workScheduleRepositry,
            ISP_Call sp_Call)
        {
            _context = context;
            _approvalWorkFlowHelper = approvalWorkFlowHelper;
            _activeUser = activeUser;
            _overTimeRepository = overTimeRepository;
            _checkinHelper = checkinHelper;
            _workScheduleRepository = workScheduleRepositry;
            _sp_Call = sp_Call;
        }


        /// <summary>
        /// Passes every filter and the paging values straight to the repository, which decides what
        /// status and the dates mean; paging defaults to page 1 of 10.
        /// </summary>
        [HttpGet]
        public IActionResult GetUserAllRequests(string status, int pageNo = 1, int pageSize = 10, string searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null)
        {
            var result = _overTimeRepository.Get(status, pageNo, pageSize, searchQuery, _date_from, _date_to);
            return new JsonResult(result);
        }


        // my managemnet to see
        [HttpGet("PendingAtManagement")]
        public IActionResult PendingAtManagementLevel(int pageNo = 1, int pageSize = 10, string type = null, string searchQuery = null, DateTime? _date_from = null, DateTime? _date_to = null, string _location= null,
            string _departments = null, string _users= null, string _user_status = null, string status= null)
        {
            // Adds the caller's UserId so the repository can select requests waiting at management
            // levels for this user; the filters are passed in the repository's parameter order.
            var result = _overTimeRepository.ShowPendingRequestToUpperLevelManagement(pageNo,pageSize,searchQuery,type,_date_from,_date_to,_activeUser.UserId,
                _location, _departments, _users,_user_status, status);

            return new JsonResult(result);
        }


        [HttpPost]
        public async Task<IActionResult> PostOverTime([FromBody] OverTimeDTO model)
        {
	        // An invalid body skips every check and returns a validation problem instead of Ok.
	        if (ModelState.IsValid)
	        {
		        //Check if schedule/Payroll was locked
		        var PayrollLocked = _context.Payroll_Lock.Where(p => 
			        p.user_id == _activeUser.UserId && p.is_voided == false && p.date_from <= model.date.Date && p.date_to >= model.date.Date).Any();
		        // Any non-voided lock whose inclusive range covers the request date refuses the
		        // request before anything is written, e.g. a lock from the 1st to the 15th blocks
		        // a request dated the 15th.
		        if (PayrollLocked)
			        return BadRequest("Can't placed request in a locked payroll period.");
				
				/* check holiday*/
				var count = _context.Over_Time_Requests.Where(o => o.user_id == _activeUser.UserId && o.date.Date == model.date.Date && o.is_deleted != true && o.status != ApprovalStatus.Rejected).Count();

				// The holiday procedure gets a one-day range, with dateFrom and dateTo both set to
				// the request date, scoped to the caller and the caller's tenant.
				var parameters = new DynamicParameters();
				parameters.Add("userId", _activeUser.UserId);
				parameters.Add("tenantId", _activeUser.company_key);
				parameters.Add("dateFrom", model.date.Date);
				parameters.Add("dateTo", model.date.Date);

				var holidays = _sp_Call.ReturnList<Models.DataModels.CalendarEvent_DTO>(SPName.Get_Holidays, parameters);

				if (holidays != null)
				{
					holidays = holidays.Distinct().ToList();					

					// A single holiday row on that date is enough to refuse the request. Because
					// this check runs before the duplicate check, the holiday message is returned
					// when both apply.
					if (holidays.Count() > 0)
						return BadRequest("Can't placed request on holiday.");
				}

				// The count covers only the caller's requests on the same calendar date that are
				// neither deleted nor rejected, so a deleted or rejected request does not block a
				// new one.
				if (count > 0)
	            {
		            return BadRequest(new
		            {
			            message = "Already Request Applied on Same Date."
		            });
				}
				else
	            {
		            // Minutes come from the time-of-day in hours, e.g. 02:30 gives 2*60+30 = 150.
		            // Converting the short date string back to a DateTime drops the time part. No
		            // status is set here; it is set after the workflow is resolved.
		            var ot = new Over_Time_Request
		            {
			            user_id = _activeUser.UserId,
			            minutes = model.hours.Hour * 60 + model.hours.Minute,
			            date = Convert.ToDateTime(model.date.ToShortDateString()),
			            update_lock = false,
			            reason = model.reason,
		            };
		            // Saving now generates ot.id, which every approval row written below must
		            // reference.
		            _context.Over_Time_Requests.Add(ot);
		            _context.SaveChanges();
		            int OverTimeRequestId = ot.id;

		            int FirstRequestSendToId = 0;
		            int FirstRequestSendToRoleId = 0;
		            List<int> SameRoleSendToId = new List<int>();

		            // A null result means no workflow applies, and the request is approved at once
		            // in the else branch.
		            var steps = await _approvalWorkFlowHelper.GenerateApprovalWorkFlow(_activeUser.UserId, Permissions.OVER_TIME_REQUEST);

		            if (steps != null)
		            {
			            var OTRequest = _context.Over_Time_Requests.Find(OverTimeRequestId);

			            // The first step's user and role become the first pending approver, e.g.
			            // steps (user 12, role 3), (user 15, role 3), (user 20, role 4) give user
			            // 12 and role 3.
			            FirstRequestSendToId = steps.FirstOrDefault().user_id;
			            FirstRequestSendToRoleId = steps.FirstOrDefault().role;

			            // Other users sharing the first step's role are collected so they are
			            // marked pending with the first approver. In the example above this is
			            // [15].
			            SameRoleSendToId = steps.Where(a => a.role == FirstRequestSendToRoleId && a.user_id != FirstRequestSendToId).Select(s => s.user_id).ToList();

			            steps.ForEach(e =>
			            {
				            var otApproval = new Over_Time_Request_Approval
				            {
					            user_id = e.user_id,
					            over_time_request_id = OverTimeRequestId,
					            status = e.status,
					            role_id = e.role
				            };

				            // In chronological order, only the first approver and same-role peers
				            // start pending; later levels wait until the approve action promotes
				            // them.
				            if (e.flow_type == ApprovalFlowType.ChronologicalOrder)
				            {
					            if (e.user_id == FirstRequestSendToId)
					            {
						            otApproval.is_pending = true;
					            }

					            if (SameRoleSendToId != null && SameRoleSendToId.Any(s => s == e.user_id))
					            {
						            otApproval.is_pending = true;
					            }

					            OTRequest.pending_at = FirstRequestSendToId;
					            OTRequest.approval_flow_type = ApprovalFlowType.ChronologicalOrder;
				            }
				            else if (e.flow_type == ApprovalFlowType.AllAtOnce)
				            {
					            // In all-at-once flow, every approver's row starts pending
					            // together.
					            otApproval.is_pending = true;
					            OTRequest.pending_at = null;
					            OTRequest.approval_flow_type = ApprovalFlowType.AllAtOnce;
				            }

				            // The rows and the changes to the tracked OTRequest are written
				            // together by the SaveChanges after the loop.
				            _context.Over_Time_Request_Approvals.Add(otApproval);
			            });

			            // After the loop, pending_at is set to the first approver for both flow
			            // types, so the null assigned in the all-at-once branch does not persist.
			            OTRequest.status = ApprovalStatus.Pending;
			            OTRequest.pending_at = FirstRequestSendToId;
			            _context.SaveChanges();
		            }
		            else
		            {
			            // With no workflow, the request is approved immediately and nobody is left
			            // as its pending approver.
			            var OTRequest = _context.Over_Time_Requests.Find(OverTimeRequestId);
			            OTRequest.status = ApprovalStatus.Approved;
			            OTRequest.pending_at = null;
			            _context.SaveChanges();
		            }
		            _context.SaveChanges();
	            }
            }
	        else
	        {
		        return ValidationProblem();
	        }

	        return Ok();
        }

        /// <summary>
        /// Only the owner can edit, and the request id comes from the query string. Status and
        /// approval rows are left as they are.
        /// </summary>
        [HttpPut]
        public IActionResult PutOverTime(int id, [FromBody] OverTimeDTO model)
        {
            if (ModelState.IsValid)
            {
                var result = _context.Over_Time_Requests.Find(id);
                if (result == null || result.user_id != _activeUser.UserId)
                {
                    return NotFound();
                }

                // update_lock becomes true as soon as any approver acts, after which edits return
                // 204 without any change.
                if (result.update_lock)
                    return NoContent();

                result.user_id = _activeUser.UserId;
                result.date = Convert.ToDateTime(model.date.ToShortDateString());
                result.minutes = model.hours.Hour * 60 + model.hours.Minute;
                result.reason = model.reason;

                // Marking the entity Modified writes every column, not only the four assigned
                // above.
                _context.Entry(result).State = EntityState.Modified;
                _context.SaveChanges();
            }
            else
            {
                return ValidationProblem();
            }

            return Ok();
        }


        /// <summary>
        /// The id here is an approval row id, not a request id. The status string is copied as
        /// given onto the rows it touches.
        /// </summary>
        [HttpPut("ApproveOrReject")]
        public IActionResult PutApproveOrReject(int id, string status, string reason)
        {
            var sendNotification = false;

            //check request
            var OvertimeApproval = _context.Over_Time_Request_Approvals.Find(id);

            if (OvertimeApproval == null)
            {
                return NotFound();
            }

            var OverTimeRequests = _context.Over_Time_Requests.Find(OvertimeApproval.over_time_request_id);

            // A request that is already rejected cannot be acted on again and reads as not found.
            if (OverTimeRequests != null && OverTimeRequests.status == ApprovalStatus.Rejected)
            {
                return NotFound();
            }

            // check if pending if not dont approve
            if (OvertimeApproval.user_id == _activeUser.UserId && OvertimeApproval.status == ApprovalStatus.Pending)
            {
                // Only the row's own approver can act, and only while that row is still Pending.
                // Setting update_lock stops the owner from editing from this point on.
                OvertimeApproval.status = status;
                OvertimeApproval.is_pending = false;
                OvertimeApproval.reason = reason;
                OverTimeRequests.update_lock = true;
                _context.SaveChanges();


                // The caller's role separates the caller's own level from the next one.
                var currentUserRequestRoleID = _context.Users.Where(u => u.user_id == _activeUser.UserId).Select(s => s.role_id).FirstOrDefault();

                // Picks a still-Pending row of this request whose role differs from the caller's,
                // i.e. the next level. No ordering is applied, so whichever row the query returns
                // first is used.
                var nextUserRequest = _context.Over_Time_Request_Approvals.Where(s => s.over_time_request_id == OvertimeApproval.over_time_request_id
                && s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).FirstOrDefault();


                var nextUserSameRoleID = new List<Over_Time_Request_Approval>();

                if (nextUserRequest != null)
                {
                    // Other pending rows in that next role are gathered so the whole level becomes
                    // pending together.
                    nextUserSameRoleID = _context.Over_Time_Request_Approvals.Where(s=> s.role_id == nextUserRequest.role_id && s.user_id != nextUserRequest.user_id && 
                    s.over_time_request_id == OvertimeApproval.over_time_request_id &&
                    s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).ToList();
                }

                var nUserID = 0;

                // The caller's pending same-role peers receive the caller's decision and reason,
                // so one decision closes the level. Example: caller in role 3 with peer 15, next
                // role 4 with users 20 and 21. Approving sets 15 to approved, marks 20 and 21
                // pending and sets pending_at to 20.
                var sameSequence = _context.Over_Time_Request_Approvals.Where(f => f.over_time_request_id == OvertimeApproval.over_time_request_id && f.role_id == currentUserRequestRoleID
                && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected && f.user_id != _activeUser.UserId).ToList();
                if (sameSequence != null)
                {
                    if (nextUserRequest != null)
                    {
                        nUserID = nextUserRequest.user_id;
                    }
                    
                    foreach (var item in sameSequence)
                    {
                        if (nUserID != item.user_id)
                        {
                            item.is_pending = false;
                            item.status = status;
                            item.reason = reason;
                        }
                    }
                    _context.SaveChanges();
				}

                // Only when another level remains is the request moved on. sendNotification then
                // becomes true, which keeps the request Pending and skips the final approval
                // below.
                if (nextUserRequest != null)
                {
                    nextUserRequest.is_pending = true;

                    if (nextUserSameRoleID != null)
                    {
                        foreach (var item in nextUserSameRoleID)
                        {
                            item.is_pending = true;
                        }
                    }

                    OverTimeRequests.pending_at = nextUserRequest.user_id;
                    _context.SaveChanges();

                    sendNotification = true;

                }
            }
            else
			{
                // The caller is not this row's approver, or the row is no longer Pending.
                return NoContent();
			}

            // A rejection at any level rejects the whole request and clears its pending approver.
            if (status == ApprovalStatus.Rejected)
            {
                OverTimeRequests.status = ApprovalStatus.Rejected;
                if (reason != null)
                {
                    OverTimeRequests.reject_reason = reason;
                }
                OverTimeRequests.pending_at = null;
                _context.SaveChanges();

                /* subtract overtime on OverTimeRequests.date for OverTimeRequests.user_id */
                UserLimit usr = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date);
                // The daily limit is in hours and is converted to minutes, e.g. 8 gives 480,
                // before overtime is subtracted from attendance for that one day.
                double dmin = usr.daily;
                var dailyLimitMins = dmin * 60;
                _overTimeRepository.SubtractOverTimefromAttandance(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), dailyLimitMins);
            }

            // Final approval runs only when no other role still has a pending row. A status string
            // other than Approved leaves the request status unchanged.
            if (!sendNotification && status == ApprovalStatus.Approved)
            {
                // The request was created after the overtime date, i.e. it is retroactive.
                if (OverTimeRequests.created_date.Date > OverTimeRequests.date.Date)
                {
                    //check if has attendance  
                    var checkAttendance = _context.Attendance.Where(x => x.is_deleted != true && x.date.Date == OverTimeRequests.date.Date && x.user_id == OverTimeRequests.user_id).FirstOrDefault();

                    if (checkAttendance != null)
                    {
                        //yes update attendance
                        double dmin = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date).daily;
                        var dailyLimitMins = dmin * 60;

                        // The overtime is added to the recorded minutes and capped at the daily
                        // limit. Example: limit 480, worked 420, overtime 120 gives 540, capped to
                        // 480, which is passed as 8 hours. If the recorded minutes already reach
                        // the limit, nothing is added.
                        double workedMins = checkAttendance.total_worked_min + OverTimeRequests.minutes;

                        if (dailyLimitMins > checkAttendance.total_worked_min)// full day or halfday
                        {
                            workedMins = workedMins >= dailyLimitMins ? dailyLimitMins : workedMins;
                            _overTimeRepository.AddTimeToAttendanceIfLess(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), workedMins / 60);
                        }
                    }
                    else
                    {
                        //new or create checkin
                        var schedule = _context.Schedules.Where(x => x.user_id == OverTimeRequests.user_id).FirstOrDefault();
                        // With no attendance row, a checkin is created that starts at the user's
                        // schedule start, or the location's start time when no schedule row
                        // exists. It lasts the overtime minutes, e.g. a 09:00 start and 120
                        // minutes give 09:00 to 11:00.
                        DateTime scheduleTime = DateTime.Parse(schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(OverTimeRequests.user_id));
                        TimeSpan st = scheduleTime.TimeOfDay;
                        DateTime date_start = OverTimeRequests.date.Add(st);
                        DateTime date_end = date_start.AddMinutes(OverTimeRequests.minutes);
                        _checkinHelper.Add(date_start, date_end, OverTimeRequests.user_id, 0, 0, 0, null, true,true,false);

                    }
                }
                else if (OverTimeRequests.created_date.Date == OverTimeRequests.date.Date)
                {
                    //check if has attendance
                    var checkAttendance = _context.Attendance.Where(x => x.is_deleted != true && x.date.Date == OverTimeRequests.date.Date && x.user_id == OverTimeRequests.user_id).FirstOrDefault();

                    if (checkAttendance != null)
                    {
                        //yes update attendance
                        double dmin = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date).daily;

                        // Attendance for the current day is topped up only when no open checkin
                        // (checkin_end 0) exists that day. Unlike the retroactive case, no checkin
                        // is created when attendance is missing.
                        bool hasCheckin = _context.Checkins.Any(c=> c.date_start.Date == OverTimeRequests.date.Date && c.checkin_end == 0 && 
                            c.is_deleted == false && c.user_id == OverTimeRequests.user_id);
                        if (!hasCheckin)
						{
                            var dailyLimitMins = dmin * 60;

                            double workedMins = checkAttendance.total_worked_min + OverTimeRequests.minutes;

                            if (dailyLimitMins > checkAttendance.total_worked_min)// full day or halfday
                            {
                                workedMins = workedMins >= dailyLimitMins ? dailyLimitMins : workedMins;
                                _overTimeRepository.AddTimeToAttendanceIfLess(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), workedMins / 60);
                            }
                        }
                        
                    }
				}

                // This runs for retroactive, same-day and future-dated requests alike. A request
                // dated after its creation day gets no attendance change here.
                OverTimeRequests.status = ApprovalStatus.Approved;
                OverTimeRequests.pending_at = null;
                _context.SaveChanges();
            }

            return Ok();
        }



        /// <summary>
        /// Takes comma-separated approval row ids and handles each one like the single action. Ids
        /// that are missing, whose request is rejected, or that are not pending for the caller are
        /// skipped without notice, and the response is always Ok.
        /// </summary>
        [HttpPut("BulkApproveOrReject")]
        public IActionResult PutBulkApproveOrReject(string ids, string status, string reason)
        {
            // A non-numeric id makes Convert.ToInt32 throw. Ids already processed keep their
            // changes, because each id saves as it goes.
            string[] approvalIds = ids.Split(",");
            var sendNotification = false;

            foreach (var approvalId in approvalIds)
            {
                // Reset for each id, so one item advancing to a next level does not stop the final
                // approval of another.
                sendNotification = false;

                //check request
                var OvertimeApproval = _context.Over_Time_Request_Approvals.Find(Convert.ToInt32(approvalId));

                if (OvertimeApproval != null)
                {
                    var OverTimeRequests = _context.Over_Time_Requests.Find(OvertimeApproval.over_time_request_id);

                    // Requests that are already rejected are skipped.
                    if (OverTimeRequests != null && OverTimeRequests.status == ApprovalStatus.Rejected)
                    {
                        
                    }
					else
					{
                        // check if pending if not dont approve
                        if (OvertimeApproval.user_id == _activeUser.UserId && OvertimeApproval.status == ApprovalStatus.Pending)
                        {
                            // Same level-closing steps as the single action: the caller's row,
                            // same-role peers, then promotion of the next role.
                            OvertimeApproval.status = status;
                            OvertimeApproval.is_pending = false;
                            OvertimeApproval.reason = reason;
                            OverTimeRequests.update_lock = true;
                            _context.SaveChanges();


                            var currentUserRequestRoleID = _context.Users.Where(u => u.user_id == _activeUser.UserId).Select(s => s.role_id).FirstOrDefault();

                            var nextUserRequest = _context.Over_Time_Request_Approvals.Where(s => s.over_time_request_id == OvertimeApproval.over_time_request_id
                            && s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).FirstOrDefault();


                            var nextUserSameRoleID = new List<Over_Time_Request_Approval>();

                            if (nextUserRequest != null)
                            {
                                nextUserSameRoleID = _context.Over_Time_Request_Approvals.Where(s => s.role_id == nextUserRequest.role_id && s.user_id != nextUserRequest.user_id &&
                                s.over_time_request_id == OvertimeApproval.over_time_request_id &&
                                s.status == ApprovalStatus.Pending && s.status != ApprovalStatus.Rejected && s.role_id != currentUserRequestRoleID).ToList();
                            }

                            var nUserID = 0;

                            var sameSequence = _context.Over_Time_Request_Approvals.Where(f => f.over_time_request_id == OvertimeApproval.over_time_request_id && f.role_id == currentUserRequestRoleID
                            && f.status == ApprovalStatus.Pending && f.status != ApprovalStatus.Rejected && f.user_id != _activeUser.UserId).ToList();
                            if (sameSequence != null)
                            {
                                if (nextUserRequest != null)
                                {
                                    nUserID = nextUserRequest.user_id;
                                }

                                foreach (var item in sameSequence)
                                {
                                    if (nUserID != item.user_id)
                                    {
                                        item.is_pending = false;
                                        item.status = status;
                                        item.reason = reason;
                                    }
                                }
                                _context.SaveChanges();
                            }


                            if (nextUserRequest != null)
                            {
                                nextUserRequest.is_pending = true;

                                if (nextUserSameRoleID != null)
                                {
                                    foreach (var item in nextUserSameRoleID)
                                    {
                                        item.is_pending = true;
                                    }
                                }

                                OverTimeRequests.pending_at = nextUserRequest.user_id;
                                _context.SaveChanges();

                                sendNotification = true;

                            }

                            // In this action rejection is handled only for rows the caller could
                            // act on, and overtime is subtracted using the daily limit in minutes.
                            if (status == ApprovalStatus.Rejected)
                            {
                                OverTimeRequests.status = ApprovalStatus.Rejected;
                                if (reason != null)
                                {
                                    OverTimeRequests.reject_reason = reason;
                                }
                                OverTimeRequests.pending_at = null;
                                _context.SaveChanges();

                                double dmin = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date).daily;
                                _overTimeRepository.SubtractOverTimefromAttandance(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), dmin * 60);
                            }

                            // Same attendance or checkin handling as the single action, chosen by
                            // comparing the creation date with the overtime date.
                            if (!sendNotification && status == ApprovalStatus.Approved)
                            {
                                if (OverTimeRequests.created_date.Date > OverTimeRequests.date.Date)
                                {
                                    //check if has attendance  
                                    var checkAttendance = _context.Attendance.Where(x => x.is_deleted != true && x.date.Date == OverTimeRequests.date.Date && x.user_id == OverTimeRequests.user_id).FirstOrDefault();

                                    if (checkAttendance != null)
                                    {
                                        //yes update attendance
                                        double dmin = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date).daily;
                                        var dailyLimitMins = dmin * 60;

                                        double workedMins = checkAttendance.total_worked_min + OverTimeRequests.minutes;

                                        if (dailyLimitMins > checkAttendance.total_worked_min)// full day or halfday
                                        {
                                            workedMins = workedMins >= dailyLimitMins ? dailyLimitMins : workedMins;
                                            _overTimeRepository.AddTimeToAttendanceIfLess(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), workedMins / 60);
                                        }
                                    }
                                    else
                                    {
                                        //new or create checkin
                                        var schedule = _context.Schedules.Where(x => x.user_id == OverTimeRequests.user_id).FirstOrDefault();
                                        DateTime scheduleTime = DateTime.Parse(schedule?.schedule_start_time ?? _workScheduleRepository.GetLocationStartTime(OverTimeRequests.user_id));
                                        TimeSpan st = scheduleTime.TimeOfDay;
                                        DateTime date_start = OverTimeRequests.date.Add(st);
                                        DateTime date_end = date_start.AddMinutes(OverTimeRequests.minutes);
                                        _checkinHelper.Add(date_start, date_end, OverTimeRequests.user_id, 0, 0, 0, null, true, true, false);

                                    }
                                }
                                else if (OverTimeRequests.created_date.Date == OverTimeRequests.date.Date)
                                {
                                    //check if has attendance
                                    var checkAttendance = _context.Attendance.Where(x => x.is_deleted != true && x.date.Date == OverTimeRequests.date.Date && x.user_id == OverTimeRequests.user_id).FirstOrDefault();

                                    if (checkAttendance != null)
                                    {
                                        //yes update attendance
										double dmin = _workScheduleRepository.GetUserLimits(OverTimeRequests.user_id, OverTimeRequests.date.Date).daily;

										// The same-day top-up is skipped while the user has an
										// open checkin that day.
										bool hasCheckin = _context.Checkins.Any(c => c.date_start.Date == OverTimeRequests.date.Date && c.checkin_end == 0 &&
				                            c.is_deleted == false && c.user_id == OverTimeRequests.user_id);
										if (!hasCheckin)
										{
											var dailyLimitMins = dmin * 60;

											double workedMins = checkAttendance.total_worked_min + OverTimeRequests.minutes;

											if (dailyLimitMins > checkAttendance.total_worked_min)// full day or halfday
											{
												workedMins = workedMins >= dailyLimitMins ? dailyLimitMins : workedMins;
												_overTimeRepository.AddTimeToAttendanceIfLess(OverTimeRequests.date, OverTimeRequests.date, OverTimeRequests.user_id.ToString(), workedMins / 60);
											}
										}
									}
                                }

                                // Finalised only when no further level remains for this particular
                                // request.
                                OverTimeRequests.status = ApprovalStatus.Approved;
                                OverTimeRequests.pending_at = null;
                                _context.SaveChanges();
                            }
                        }
                    }

                    
                }

                
            }

            return Ok();
        }

        /// <summary>
        /// Soft delete by the owner only. Approval rows and attendance are left untouched.
        /// </summary>
        [HttpDelete]
        public IActionResult DeleteOverTimeRequest(int id)
        {
            var result = _context.Over_Time_Requests.Find(id);
            if (result == null || result.user_id != _activeUser.UserId)
            {
                return NotFound();
            }

            result.is_deleted = true;
            _context.SaveChanges();
            return Ok();
        }

        [HttpPost("ForceReject")]
        public IActionResult ForceReject([FromBody] ForceRejectDTO model)
        {
            // The request is looked up by the body's id, and the caller's existing approval row on
            // it, if any, is the one updated.
            var result = _context.Over_Time_Requests.Find(model.id);
            if (result == null)
            {
                return NotFound();
            }

            // with the first actor start
            var rApprovals = _context.Over_Time_Request_Approvals.Where(e => e.over_time_request_id == model.id && e.user_id == _activeUser.UserId).FirstOrDefault();
            // Who is not an approver of the request may force reject it only with the update right on its
            // permission, and only a request of the same company.
            if (rApprovals == null && !_context.ActiveUserMayUpdateFor((int)Permissions.OVER_TIME_REQUEST, result.user_id))
            {
                return Forbid();
            }
            // A non-approver who passed the permission check is recorded as a new Rejected
            // approval row with no role set.
            if (rApprovals == null)
            {
                rApprovals = new Over_Time_Request_Approval
                {
                    user_id = _activeUser.UserId,
                    over_time_request_id = model.id,
                    status = ApprovalStatus.Rejected,
                    reason = model.reason,
                    is_pending = false
                };
                _context.Entry(rApprovals).State = EntityState.Added;
            }
            else
            {
                // An existing row of the caller is overwritten to Rejected whatever its current
                // status.
                rApprovals.reason = model.reason;
                rApprovals.status = ApprovalStatus.Rejected;
                _context.Entry(rApprovals).State = EntityState.Modified;
            }

            // The request is rejected whatever its current status, including one already approved,
            // and its pending approver is cleared.
            result.status = ApprovalStatus.Rejected;
            result.pending_at = null;

            if (model.reason != null)
            {
                result.reject_reason = model.reason;
            }
            _context.Entry(result).State = EntityState.Modified;
            _context.SaveChanges();
            // and end

            /* subtract overtime on result.date for result.user_id */
            UserLimit usr = _workScheduleRepository.GetUserLimits(result.user_id,result.date.Date);
            // As in the reject path, overtime for that single day is subtracted using the daily
            // limit converted from hours to minutes.
            double dmin = usr.daily;
            var dailyLimitMins = dmin * 60;   
            _overTimeRepository.SubtractOverTimefromAttandance(result.date,result.date,result.user_id.ToString(),dailyLimitMins);

            return Ok();
        }


    }
}
