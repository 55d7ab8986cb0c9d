/*
 * Reads calendar data for the active company: events between two dates, departments with their
 * filtered members, and a per-user, per-day summary. The summary covers attendance, check-ins,
 * approved leave and holidays. FilteredUsers and Departments are shared by the two user views, so
 * both get the same company restriction, user filters and department fallback. Each source is
 * queried once for all selected users, and the grouping by user and day is done in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class CalendarRepository : ICalendarRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public CalendarRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public List<CalendarEvent_DTO> Get(DateTime startDate, DateTime endDate)
        {
            // Event loading and mapping go through RepositoryScope; each event is mapped with
            // ToDto and the results are collected into a list.
            return RepositoryScope.Events(_db, startDate, endDate).Select(RepositoryScope.ToDto).ToList();
        }

        private List<User> FilteredUsers(string _location, string _departments, string _users, string _user_status)
        {
            // The company is matched explicitly on Users before the shared Filter extension. The
            // result is sorted by name and materialized so callers can reuse it in memory.
            return _db.Users.Where(u => u.company_key == _activeUser.company_key).Filter(_db, _location, _departments, _users, _user_status).OrderBy(u => u.user_name).ToList();
        }

        // Without a location, department or user filter the given department stands in for the department filter.
        private static string Departments(int departmentId, string _location, string _departments, string _users)
        {
            // Example: departmentId 12 with all three filters blank gives "12". If only a location
            // is given, _departments passes through unchanged, even when blank.
            return string.IsNullOrWhiteSpace(_location) && string.IsNullOrWhiteSpace(_departments) && string.IsNullOrWhiteSpace(_users) ? departmentId.ToString() : _departments;
        }

        public object GetUserDataCalender(int departmentId, string _location, string _departments, string _users, string _user_status)
        {
            // The fallback overwrites _departments, so the membership step below uses the same
            // department ids as the user query.
            _departments = Departments(departmentId, _location, _departments, _users);
            var users = FilteredUsers(_location, _departments, _users, _user_status);
            var userIds = users.Select(u => u.user_id).ToList();
            var deps = UsersFilter.Ids(_departments);
            // These are the membership rows of the selected users. With no department ids
            // (deps.Count 0), every department of those users counts.
            var links = _db.User_Departments.Where(d => userIds.Contains(d.uid) && (deps.Count == 0 || deps.Contains(d.depid))).ToList();
            var depIds = links.Select(d => d.depid).Distinct().ToList();
            // Departments are materialized before the projection because member lists are built
            // from the in-memory users and links. A user in two listed departments appears under
            // both.
            return _db.Departments.Where(d => depIds.Contains(d.department_id) && d.company_key == _activeUser.company_key).OrderBy(d => d.department_name).ToList()
                .Select(d => new
                {
                    d.department_id,
                    d.department_name,
                    location_id = d.location,
                    users = users.Where(u => links.Any(l => l.depid == d.department_id && l.uid == u.user_id))
                        .Select(u => new { u.user_id, u.user_name, u.user_email, u.user_photo, u.user_position, u.user_location, u.status }).ToList()
                }).ToList();
        }

        public object GetADaySummary(DateTime startDate, DateTime endDate, int departmentId, string _location, string _departments, string _users, string _user_status)
        {
            var users = FilteredUsers(_location, Departments(departmentId, _location, _departments, _users), _users, _user_status);
            var ids = users.Select(u => u.user_id).ToList();
            // The window runs from the start day's midnight up to, but not including, the midnight
            // after the end day. Example: a start at 15:00 and an end two days later cover three
            // whole days.
            DateTime first = startDate.Date, next = endDate.Date.AddDays(1);
            var attendance = _db.Attendance.Where(a => ids.Contains(a.user_id) && a.date >= first && a.date < next).ToList();
            var checkins = _db.Checkins.Where(c => ids.Contains(c.user_id) && c.date_start >= first && c.date_start < next).OrderBy(c => c.date_start).ToList();
            // Approved leave that overlaps the window. The left join keeps requests whose type row
            // is missing, with type null.
            var leaves = (from t in _db.Time_Off_Requests
                          join ty in _db.Time_Off_Types on t.time_off_type_id equals ty.id into types
                          from ty in types.DefaultIfEmpty()
                          where ids.Contains(t.user_id) && t.status == "Approved" && t.date_from < next && t.date_to >= first
                          select new { t.user_id, t.date_from, t.date_to, t.hours, type = ty.name }).ToList();
            var holidays = RepositoryScope.Holidays(_db, ids, startDate, endDate);
            // One entry per calendar day. An end before the start makes the span zero or negative,
            // and Math.Max then yields no days.
            var days = Enumerable.Range(0, Math.Max(0, (next - first).Days)).Select(i => first.AddDays(i)).ToList();
            return users.Select(u => new
            {
                u.user_id,
                u.user_name,
                u.user_photo,
                days = days.Select(day =>
                {
                    // Only the first attendance row for the user and day is used.
                    var att = attendance.FirstOrDefault(a => a.user_id == u.user_id && a.date.Date == day);
                    // Check-ins are grouped by the day they started. One still open (date_end
                    // null) is counted up to the current time.
                    var dayCheckins = checkins.Where(c => c.user_id == u.user_id && c.date_start.Date == day).Select(c => new
                    {
                        c.checkin_id,
                        c.date_start,
                        c.date_end,
                        c.is_break,
                        c.task_id,
                        minutes = (int)((c.date_end ?? DateTime.Now) - c.date_start).TotalMinutes
                    }).ToList();
                    // The first approved leave whose dates cover the day, compared by date only.
                    var leave = leaves.FirstOrDefault(l => l.user_id == u.user_id && l.date_from.Date <= day && l.date_to.Date >= day);
                    // holidays is indexed by user id; the first holiday whose dates cover the day
                    // is shown.
                    var holiday = holidays[u.user_id].FirstOrDefault(h => h.start_date.Date <= day && h.end_date.Date >= day);
                    // Worked minutes come from the attendance row when it has a value, otherwise
                    // from the sum of non-break check-ins. Break minutes are always summed from
                    // check-ins.
                    return new
                    {
                        date = day,
                        worked_min = att?.total_worked_min ?? dayCheckins.Where(c => c.is_break == 0).Sum(c => c.minutes),
                        break_min = dayCheckins.Where(c => c.is_break != 0).Sum(c => c.minutes),
                        daily_limit = att?.daily_limit,
                        checkins = dayCheckins,
                        leave = leave == null ? null : new { leave.type, leave.hours, leave.date_from, leave.date_to },
                        holiday = holiday == null ? null : RepositoryScope.ToDto(holiday)
                    };
                }).ToList()
            }).ToList();
        }
    }
}
