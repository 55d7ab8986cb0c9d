/*
 * Builds the signed-in user's profile in one JSON response. It includes the user record, one
 * schedule, the company's locations, timezone and date-time format, and the user's role with its
 * permissions per module. The injected ActiveUser supplies the user and company ids. IUserService
 * loads the user, and the EF context runs every other query. Users with status 0 get 401, and any
 * exception thrown along the way becomes a 500 with a fixed message.
 */
using WebApi.DataAccess.Data;
using WebApi.Helpers;
using WebApi.Services;
using System;
using System.Linq;
using System.Collections.Generic;
using AutoMapper;
using WebApi.Models;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace WebApi.Areas.Account.Controllers
{
    /// <summary>
    /// Requests must be authenticated, and the route resolves to api/v1/Me.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class MeController : Controller
    {
        /// <summary>
        /// Both dependencies are assigned once in the constructor and only read afterwards.
        /// </summary>
        private ApplicationDbContext _context;
        private IUserService _userService;

        public MeController(ApplicationDbContext context, IUserService userService)
        {
            _context = context;
            _userService = userService;
        }

        [HttpGet]
        public IActionResult GetMe([FromServices] ActiveUser activeUser)
        {
            // Every query sits inside this try, so a thrown exception from any of them ends in the
            // 500 branch below.
            try
            {
                int user_id = activeUser.UserId;
                var user = _userService.GetById(user_id);
                // A status of 0 is rejected before any other query runs.
                if (user.status == 0)
                {
                    return Unauthorized();
                }
                // Only the first matching schedule is used; with none, the value is null and the
                // schedule fields in the response come out null through the ?. accesses.
                var userSchedule = _context.Schedules.Where(s => s.user_id == user_id).Select(s => new { 
                    shift_start_time = s.schedule_start_time,
                    shift_end_time = s.schedule_end_time,
                    schedule_type = s.schedule_type,
                    daily_limit = s.schedule_daily_limit,
                    weekly_limit = s.schedule_weekly_limit,
                    monthly_limit = s.schedule_monthly_limit
                }).FirstOrDefault();

                // AsEnumerable moves the projection into memory so string.Split can run on the
                // stored timezone. The part after the first "__" is kept, e.g. "Area__Zone" gives
                // "Zone". A value without "__" makes index 1 out of range, which lands in the 500
                // branch.
                var locations = _context.Locations.
                    Where(s=> s.company_key == activeUser.company_key).
                    AsEnumerable().Select(s => new {
                        location_id = s.location_id,
                        location_timezone = s.timezone !=null && s.timezone !="" ? s.timezone.Split("__")[1].ToString() : "",
                        location_name = s.location_name,
                    }).ToList();
                // Joins the company to Timezones on timezone_id; the result is null when either
                // row is missing.
                var timezone = _context.Companies.Where(c => c.company_id == activeUser.company_key).Join(_context.Timezones, c => c.timezone_id, tz => tz.timezone_id, (c, tz) => new { c, tz }).Select(s => s.tz.timezone_value).FirstOrDefault();

                // If no company row matches, FirstOrDefault yields null and reading
                // date_time_format throws into the 500 branch.
                string company_DateTime_Hours = _context.Companies.Where(c => c.company_id == activeUser.company_key).FirstOrDefault().date_time_format;
                string company_Hour = "";
                // Counts tokens so the first one, the date part, is skipped and only the second
                // gets no leading space.
                int split_count1 = 0;
                if (company_DateTime_Hours != null)
                {
                    // Trace for "DD/MM/YYYY hh:mm A": "DD/MM/YYYY" is skipped, "hh:mm" is appended
                    // as is, and " A" is appended with a space, giving "hh:mm A". A fourth token
                    // would be appended without a space.
                    foreach (string str in company_DateTime_Hours.Split(' '))
                    {
                        if (split_count1 == 0)
                        {
                            split_count1++;
                            continue;
                        }
                        else
                        {
                            company_Hour += (split_count1 == 2 ? " " + str : str);
                            split_count1++;
                        }
                    }
                }
            
                // user_location holds the id as a string, so it is compared against
                // location_id.ToString(); no match gives null.
                var location = locations.Where(l => l.location_id.ToString() == user.user_location).FirstOrDefault();

                // Roles are materialised first, so the module and permission queries run once per
                // role in memory. Each module's permissions are left-joined to this role's
                // Role_Permissions. Ids from Role_Custom_Permissions are loaded only when
                // access_level is "Custom". Modules are ordered by sort_order.
                var role = _context.Roles.Where(r => r.id == user.role_id).ToList().Select(r => new GetRolePermission
                {
                    id = r.id,
                    role = r.name,
                    Modules = _context.Modules.ToList().Select(m => new Module_View
                    {
                        id = m.id,
                        name = m.name,
                        sort_order = m.sort_order,
                        Permissions = (from p in _context.Permissions
                                       where p.module_id == m.id
                                       join rolePermission in _context.Role_Permissions
                                       on new { permission_id = p.id, role_id = user.role_id } equals new { rolePermission.permission_id, rolePermission.role_id } into rolePermissions
                                       from rp in rolePermissions.DefaultIfEmpty()
                                       select new Role_Permission_View
                            {
                                permission_id = p.id,
                                create_view = p.create_view,
                                read_view = p.read_view,
                                update_view = p.update_view,
                                delete_view = p.delete_view,
                                access_level = rp.access_level,
                                role_permission_id = rp.id,
                                name = p.name,
                                access_level_view = p.access_level_view,
                                read = rp.read,
                                create = rp.create,
                                update = rp.update,
                                delete = rp.delete,
                                custom_department_ids = rp.access_level == "Custom" ? _context.Role_Custom_Permissions.Where(e => e.permission_id == p.id && e.role_id == user.role_id).Select(e => e.entity_id).ToList() : new List<int>(),
                            }
                        ).ToList()
                    }).OrderBy(o => o.sort_order).ToList(),
                }).FirstOrDefault();

                // If no role matched, role is null and this call throws into the 500 branch. A
                // module none of whose permissions grant read, create, update or delete has its
                // list emptied.
                role.Modules.ForEach(e => {
                    var isEnabled = e.Permissions.Where(p => p.read == true || p.create == true || p.delete == true || p.update == true).Any();
                    if (!isEnabled)
                    {
                        e.Permissions = new List<Role_Permission_View>();
                    }
                });

                // When the company format is null or empty, the date and hour formats fall back to
                // "MM-DD-YYYY" and "h:mm A".
                var authResponse = new
                {
                    user_id = user.user_id,
                    user_email = user.user_email,
                    user_name = user.user_name,
                    user_location = location?.location_name == null? "": location.location_name,
                    user_photo_path = user.user_photo,
                    user_category = user.user_category,
                    is_app_mandatory = user.is_app_mandatory,
                    allowed_mac_addresses = user.allowed_mac_addresses,
                    allowed_ips = user.allowed_ips,
                    company_dateFormat = company_DateTime_Hours == null || company_DateTime_Hours == "" ? "MM-DD-YYYY" : company_DateTime_Hours.Split(' ')[0],
                    company_DateTime_Hours = company_DateTime_Hours,
                    company_Hour = company_DateTime_Hours == null || company_DateTime_Hours == "" ? "h:mm A" : company_Hour,
                    company_shift_start_time = userSchedule?.shift_start_time,
                    company_shift_end_time = userSchedule?.shift_end_time,
                    schedule_type = userSchedule?.schedule_type,
                    daily_limit = userSchedule?.daily_limit,
                    weekly_limit = userSchedule?.weekly_limit,
                    monthly_limit = userSchedule?.monthly_limit,
                    locations = locations,
                    company_timezone = timezone,
                    role = role,
                };
                return new JsonResult(authResponse);
            }
            catch (Exception)
            {
                // Only a fixed message is returned; the exception itself is discarded.
                return StatusCode(500, new { message = "Profile could not be loaded" });
            }
        }
    }
}
