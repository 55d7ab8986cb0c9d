/*
 * Serves authenticated HTTP endpoints under api/v1/Calendar for reading, creating, updating and
 * soft-deleting calendar events, plus location/department trees and per-department user summaries.
 * Reads mostly go through ICalendarRepository and IPayrollRepository, while every write goes
 * straight through ApplicationDbContext. An event's scope lives in two link tables:
 * Calendar_Event_Apply holds a department, optionally paired with a location, and
 * Calendar_Event_ByLocation holds a location alone. ActiveUser supplies the caller's id, which
 * picks the calendar view in GetCalendar and the department used by GetDepartments.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;

#endregion

namespace WebApi.Areas
{
    [ApiController]
    [Authorize]
    [Route("api/v1/[controller]")]
    public class CalendarController : ControllerBase
    {
        /// <summary>
        /// Used for direct queries and for all inserts, updates and soft deletes in this
        /// controller.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private ICalendarRepository _calendarRepository;
        private IPayrollRepository _payrollRepository;
        /// <summary>
        /// Carries the caller's UserId; a value of 0 is treated by GetDepartments as no user.
        /// </summary>
        private readonly ActiveUser _activeUser;

        public CalendarController(ApplicationDbContext context, ICalendarRepository calendarRepository,
            ActiveUser activeUser, IPayrollRepository payrollRepository)
        {
            _context = context;
            _calendarRepository = calendarRepository;
            _activeUser = activeUser;
            _payrollRepository = payrollRepository;
        }

        // GET: api/v1/Calendar
        [HttpGet]
        public async Task<IActionResult> GetCalendar(DateTime startDate, DateTime endDate)
        {
            var events = new List<CalendarEvent_DTO>();

            // FirstOrDefault yields 0 when the caller has no Users row, so the permission lookup
            // below then finds no role match.
            int userrole = _context.Users.Where(x => x.user_id == _activeUser.UserId).Select(c => c.role_id).FirstOrDefault();
            // Reads the access_level of the role's permission row with permission_id 39 in module
            // 9; no matching row gives null.
            var accessLevel = _context.Role_Permissions.Where(p => p.role_id == userrole
                                                && p.permission_id == 39 && p.module_id == 9)
                                                .Select(s => s.access_level).FirstOrDefault();

            // Only the exact string "All" returns every event in the range; any other level,
            // including null, falls back to the caller's own holidays.
            if (accessLevel == "All")
            {
                events = _calendarRepository.Get(startDate, endDate);
            }
            else
            {
                events = _payrollRepository.GetUserHolidays(_activeUser.UserId, startDate, endDate);
            }

            return new JsonResult(events);
        }

        [HttpGet("LocationDepartments")]
        public async Task<IActionResult> GetLocationDepartments()
        {
            // Locations are loaded into memory first, so the department query inside Select runs
            // once per location. Department.location is a string, hence the comparison with
            // location_id.ToString(). Prefixes keep keys distinct when ids collide: location 5
            // gets key "p 5" and department 5 gets "c 5". Department value stays the bare id,
            // while location value carries the "p " prefix.
            var list = (await _context.Locations.ToListAsync())
                    .Select(s => new
                    {
                        title = s.location_name,
                        value = "p " + s.location_id,
                        key = "p " + s.location_id.ToString(),
                        children = _context.Departments.Where(w => w.location == s.location_id.ToString())
                                .Select(d => new
                                {
                                    title = d.department_name,
                                    value = d.department_id,
                                    key = "c " + d.department_id.ToString()
                                }).ToList()
                    }).ToList();

            return new JsonResult(list);
        }

        // POST: api/v1/Calendar
        [HttpPost]
        public IActionResult PostCalendar([FromBody] CalendarEventDTO calendarEvent)
        {
            if (ModelState.IsValid)
            {
                // The event row is inserted on its own first so that its generated id exists
                // before any link rows are built.
                var calendar = new Calendar_Event
                {
                    title = calendarEvent.title,
                    description = calendarEvent.description,
                    start_date = calendarEvent.start_date,
                    end_date = calendarEvent.end_date,
                    type = calendarEvent.type,
                    is_paid = calendarEvent.is_paid
                };

                _context.Calendar_Events.Add(calendar);
                // EF Core fills calendar.id with the database-generated key after this save, which
                // the link rows below reference.
                _context.SaveChanges();
                var calenderId = calendar.id;

                // With both lists filled, every department is paired with every location: 2
                // departments and 3 locations give 6 Calendar_Event_Apply rows and no
                // Calendar_Event_ByLocation rows.
                if (calendarEvent.CalendarEventApply.Count > 0 && calendarEvent.CalendarEventByLocation.Count > 0)
                {
                    foreach (var list in calendarEvent.CalendarEventApply)
                    {
                        foreach (var item in calendarEvent.CalendarEventByLocation)
                        {
                            var create = new Calendar_Event_Apply()
                            {
                                calendar_event_id = calenderId,
                                dept_id = list.dept_id,
                                loc_id = item.location_id
                            };
                            _context.Calendar_Event_Apply.Add(create);
                        }
                    }
                }
                else if (calendarEvent.CalendarEventApply.Count > 0 && calendarEvent.CalendarEventByLocation.Count == 0)
                {
                    calendarEvent.CalendarEventApply.ForEach(e =>
                    {
                        var create = new Calendar_Event_Apply()
                        {
                            calendar_event_id = calenderId,
                            dept_id = e.dept_id,
                        };
                        _context.Calendar_Event_Apply.Add(create);
                    });
                }
                else if (calendarEvent.CalendarEventApply.Count == 0 && calendarEvent.CalendarEventByLocation.Count > 0)
                {
                    calendarEvent.CalendarEventByLocation.ForEach(e =>
                    {
                        var create = new Calendar_Event_ByLocation()
                        {
                            calendar_event_id = calenderId,
                            location_id = e.location_id,
                        };
                        _context.Calendar_Event_ByLocation.Add(create);
                    });
                }

                // Commits the link rows added by whichever branch ran.
                _context.SaveChanges();
            }
            else
            {
                return ValidationProblem();
            }

            return Ok();
        }

        // PUT: api/v1/Calendar
        [HttpPut]
        public IActionResult PutCalendar(int id, [FromBody] CalendarEventDTO calendarEvent)
        {
            if (ModelState.IsValid)
            {
                // Find returns a tracked entity, so the field assignments below are picked up on
                // save.
                var calendar = _context.Calendar_Events.Find(id);

                if (calendar == null)
                {
                    return NotFound();
                }

                calendar.title = calendarEvent.title;
                calendar.description = calendarEvent.description;
                calendar.start_date = calendarEvent.start_date;
                calendar.end_date = calendarEvent.end_date;
                calendar.type = calendarEvent.type;
                calendar.is_paid = calendarEvent.is_paid;

                // Marking the whole entity Modified writes every column, not only those whose
                // values changed.
                _context.Entry(calendar).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                // All existing links are removed and rebuilt from the request, so the request's
                // lists fully replace the event's scope.
                var remove = _context.Calendar_Event_Apply.Where(s => s.calendar_event_id == id).ToList();
                foreach (var item in remove)
                {
                    _context.Calendar_Event_Apply.Remove(item);
                }

                var delete = _context.Calendar_Event_ByLocation.Where(s => s.calendar_event_id == id).ToList();
                foreach (var item in delete)
                {
                    _context.Calendar_Event_ByLocation.Remove(item);
                }

                // Unlike PostCalendar, departments and locations are not paired here: departments
                // become Apply rows without a location and locations become ByLocation rows, so an
                // event created with both lists is stored differently after a PUT with the same
                // lists.
                calendarEvent.CalendarEventApply.ForEach(e =>
                {
                    var add = new Calendar_Event_Apply()
                    {
                        calendar_event_id = calendar.id,
                        dept_id = e.dept_id
                    };
                    _context.Calendar_Event_Apply.Add(add);
                });

                calendarEvent.CalendarEventByLocation.ForEach(e =>
                {
                    var add = new Calendar_Event_ByLocation()
                    {
                        calendar_event_id = calendar.id,
                        location_id = e.location_id
                    };
                    _context.Calendar_Event_ByLocation.Add(add);
                });

                // One save commits the field update, the link deletions and the new links
                // together.
                _context.SaveChanges();
            }
            else
            {
                return ValidationProblem();
            }

            return Ok();
        }

        // DELETE: api/v1/Calendar
        [HttpDelete]
        public IActionResult DeleteCalendar(int id)
        {
            // Deletion is soft: rows stay in the table with is_deleted set, and the event itself
            // needs no explicit state change because Find returned it tracked.
            var calendar = _context.Calendar_Events.Find(id);

            if (calendar == null)
            {
                return NotFound();
            }

            calendar.is_deleted = true;

            // Each link row of the event is flagged as deleted as well, rather than removed.
            var remove = _context.Calendar_Event_Apply.Where(s => s.calendar_event_id == id).ToList();
            foreach (var item in remove)
            {
                item.is_deleted = true;

                _context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }

            var delete = _context.Calendar_Event_ByLocation.Where(s => s.calendar_event_id == id).ToList();
            foreach (var item in delete)
            {
                item.is_deleted = true;

                _context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            }

            _context.SaveChanges();

            return Ok();
        }

        // GET: api/v1/calendar/GetDepartments
        [HttpGet("GetDepartments")]
        public IActionResult GetDepartments([FromQuery]string _location = "", [FromQuery]string _departments = "", [FromQuery]string _users = "", [FromQuery]string _user_status = "")
        {
            var activeUserId = _activeUser.UserId;
            // A user may belong to several departments; only the first returned depid is used
            // below, and 0 when the user has none.
            var get_dept = from d in _context.User_Departments
                           where d.uid == _activeUser.UserId
                           select d.depid;

            var getSingleDep = get_dept.FirstOrDefault();

            // A zero UserId is answered with status 200 and a message string instead of an error
            // status.
            if (activeUserId != 0)
            {
                // The four filter strings are passed through unchanged and default to empty when
                // absent from the query.
                var departmentList = _calendarRepository.GetUserDataCalender(getSingleDep, _location, _departments, _users, _user_status);

                if (departmentList != null)
                {
                    return Ok(departmentList);
                }
                else
                {
                    return Ok("NO RECORD FOUND");
                }
            }
            else
            {
                return Ok($"NO USER FOUND WITH ID {activeUserId}");
            }

        }


        // GET:  api/v1/calendar/GetUserData?startDate=2021-01-23&endDate=2021-01-29&departmentId=63
        [HttpGet("GetUserData")]
        public IActionResult GetUsersData(DateTime startDate, DateTime endDate, int departmentId, [FromQuery]string _location = "", [FromQuery]string _departments = "", [FromQuery]string _users = "", [FromQuery]string _user_status = "")
        {
            // All filtering and summarising happen in the repository; a null result is reported as
            // a 200 response with a text message.
            var employeeLogSummary = _calendarRepository.GetADaySummary(startDate, endDate, departmentId, _location, _departments, _users, _user_status);

            if (employeeLogSummary != null)
            {
                return Ok(employeeLogSummary);
            }
            else
            {
                return Ok("NO DATA RETURNED");
            }


        }
    }
}
