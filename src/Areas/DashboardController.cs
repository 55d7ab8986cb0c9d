/*
 * Dashboard endpoints that run stored procedures through ISP_Call, passing Dapper
 * DynamicParameters tied to the signed-in ActiveUser. GetMe takes the first row of the
 * personal-details procedure and regroups its flat columns into nested balance and
 * per-request-type count objects. GetTeamMembers passes the team procedure's rows through
 * unchanged. GetMemberDetails returns the caller's own details or a team member's, and uses that
 * same team procedure as the membership check. When a procedure call inside a try block throws,
 * the endpoint answers 400 with the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using Nancy.Json;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Authorization;
using Dapper;
using System.Data.Common;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Models.DataModels.DashboardModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class DashboardController : ControllerBase
    {
        private ApplicationDbContext _context;
        private readonly ISP_Call _spCall;
        private ActiveUser _activeUser;

        public DashboardController(ApplicationDbContext context, ISP_Call spCall, ActiveUser activeUser)
        {
            _context = context;
            _spCall = spCall;
            _activeUser = activeUser;
        }

        [HttpGet("GetMe")]
        public async Task<IActionResult> GetMe(DateTime startDate, DateTime endDate)
        {
            // These parameter names must match the stored procedure's parameter names.
            DynamicParameters Param = new DynamicParameters();
            Param.Add("userId", _activeUser.UserId);
            Param.Add("startDate", startDate);
            Param.Add("endDate", endDate);

            try
            {
                // Only the first row is used; an empty result gives 400 rather than 404.
                var dashboard = _spCall.ReturnList<Dashboard_UserDetailsMe>(SPName.GetDashboardDetailsMe, Param).FirstOrDefault();
                if (dashboard == null)
                {
                    return BadRequest();
                }
                else {
                    // Each prefixed column group is copied into its matching nested object, e.g.
                    // ltr_pending_count becomes lateTimeRequest.pending_count and
                    // tor_rejected_count becomes timeOffRequest.rejected_count.
                    var dashboardObj = new Dashboard_UserDetailsMeViewModel
                    {
                        user_id = dashboard.user_id,
                        user_name = dashboard.user_name,
                        location_name = dashboard.location_name,
                        access_level = dashboard.access_level,

                        balanceTime = new balanceTime
                        {
                            pst_allowed = dashboard.pst_allowed,
                            pst_available = dashboard.pst_available,

                            pst_carryover = dashboard.pst_carryover,
                            pst_taken = dashboard.pst_taken,
                            pvt_allowed = dashboard.pvt_allowed,
                            pvt_available = dashboard.pvt_available,
                            pvt_carryover = dashboard.pvt_carryover,
                            pvt_taken = dashboard.pvt_taken,
                        },

                        lateTimeRequest = new lateTimeRequest
                        {
                            approved_count = dashboard.ltr_approved_count,
                            pending_count = dashboard.ltr_pending_count,
                            rejected_count = dashboard.ltr_rejected_count,
                        },
                        editTimeRequest = new editTimeRequest
                        {
                            approved_count = dashboard.etr_approved_count,
                            pending_count = dashboard.etr_pending_count,
                            rejected_count = dashboard.etr_rejected_count,
                        },
                        flexTimeRequest = new flexTimeRequest
                        {
                            approved_count = dashboard.ftr_approved_count,
                            pending_count = dashboard.ftr_pending_count,
                            rejected_count = dashboard.ftr_rejected_count,
                        },
                        overTimeRequest = new overTimeRequest
                        {
                            approved_count = dashboard.otr_approved_count,
                            pending_count = dashboard.otr_pending_count,
                            rejected_count = dashboard.otr_rejected_count,
                        },
                        timeOffRequest = new timeOffRequest
                        {
                            approved_count = dashboard.tor_approved_count,
                            pending_count = dashboard.tor_pending_count,
                            rejected_count = dashboard.tor_rejected_count,
                        }
                    };

                    return Ok(dashboardObj);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("GetTeamMembers")]
        public async Task<IActionResult> GetTeamMembers()
        {
            DynamicParameters Param = new DynamicParameters();
            Param.Add("userId", _activeUser.UserId);


            try
            {
                // Rows are read as Object, so the response carries whatever columns the procedure
                // returns.
                var dashboard = _spCall.ReturnList<Object>(SPName.GetDashboardTeamMembers, Param);
                if (dashboard == null)
                {
                    return BadRequest();
                }
                else {

                    return Ok(dashboard);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("GetMemberDetails")]
        public async Task<IActionResult> GetMemberDetails(DateTime startDate,DateTime endTime, int userId)
        {
            DynamicParameters Param = new DynamicParameters();
            Param.Add("userId", userId);
            Param.Add("startDate", startDate);
            Param.Add("endDate", endTime);
            DynamicParameters TeamParam = new DynamicParameters();
            TeamParam.Add("userId", _activeUser.UserId);
            // The caller may ask for their own id or for any user_id in their own team list, read
            // from the dynamic rows and cast to int; caller 5 asking for 12 passes only if 12 is
            // among caller 5's team rows.
            if (userId != _activeUser.UserId && !_spCall.ReturnList<dynamic>(SPName.GetDashboardTeamMembers, TeamParam).Any(m => (int)m.user_id == userId))
            {
                // Forbid answers 403 through the authentication scheme instead of running the
                // detail query.
                return Forbid();
            }

            try
            {
                // An empty result is not checked, so it is written as a JSON null with status 200.
                var dashboard = _spCall.ReturnList<Object>(SPName.GetDashboardDetailsMember, Param).FirstOrDefault();
                return new JsonResult(dashboard);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

    }
}
