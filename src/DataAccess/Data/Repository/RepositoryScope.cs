using System;
using System.Collections.Generic;
using System.Linq;
using WebApi.Models.DataModels;

namespace WebApi.DataAccess.Data.Repository
{
    internal static class RepositoryScope
    {
        public static List<Calendar_Event> Events(ApplicationDbContext db, DateTime start, DateTime end)
        {
            var endDay = end.Date.AddDays(1);
            return db.Calendar_Events.Where(e => e.start_date < endDay && e.end_date >= start.Date).OrderBy(e => e.start_date).ToList();
        }

        public static CalendarEvent_DTO ToDto(Calendar_Event e)
        {
            return new CalendarEvent_DTO { id = e.id, title = e.title, description = e.description, start_date = e.start_date, end_date = e.end_date, type = e.type, is_paid = e.is_paid };
        }

        // Events in the range that apply to each user. An event's departments are the dept_id of its Calendar_Event_Apply rows,
        // its locations the loc_id of those rows and the location_id of its Calendar_Event_ByLocation rows. It applies to a user
        // when it has no departments or one of them is the user's, and no locations or one of them is the user's location.
        // Get_Holidays.sql holds the same rule.
        public static Dictionary<int, List<Calendar_Event>> Holidays(ApplicationDbContext db, List<int> userIds, DateTime start, DateTime end)
        {
            var events = Events(db, start, end);
            var ids = events.Select(e => e.id).ToList();
            var apply = db.Calendar_Event_Apply.Where(a => ids.Contains(a.calendar_event_id)).ToList();
            var byLocation = db.Calendar_Event_ByLocation.Where(a => ids.Contains(a.calendar_event_id)).ToList();
            var eventDepartments = events.ToDictionary(e => e.id, e => apply.Where(a => a.calendar_event_id == e.id && a.dept_id != null).Select(a => a.dept_id.Value).ToList());
            var eventLocations = events.ToDictionary(e => e.id, e => apply.Where(a => a.calendar_event_id == e.id && a.loc_id != null).Select(a => a.loc_id.Value)
                .Concat(byLocation.Where(a => a.calendar_event_id == e.id).Select(a => a.location_id)).Select(l => l.ToString()).ToList());
            var locations = db.Users.Where(u => userIds.Contains(u.user_id)).ToDictionary(u => u.user_id, u => u.user_location);
            var departments = db.User_Departments.Where(d => userIds.Contains(d.uid)).ToList();
            return locations.ToDictionary(u => u.Key, u =>
            {
                var deps = departments.Where(d => d.uid == u.Key).Select(d => d.depid).ToList();
                return events.Where(e => (eventDepartments[e.id].Count == 0 || eventDepartments[e.id].Any(deps.Contains))
                    && (eventLocations[e.id].Count == 0 || eventLocations[e.id].Contains(u.Value))).ToList();
            });
        }
    }
}
