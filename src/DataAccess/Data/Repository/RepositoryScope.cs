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

        // Events in the range that apply to each user's departments or location.
        public static Dictionary<int, List<Calendar_Event>> Holidays(ApplicationDbContext db, List<int> userIds, DateTime start, DateTime end)
        {
            var events = Events(db, start, end);
            var ids = events.Select(e => e.id).ToList();
            var apply = db.Calendar_Event_Apply.Where(a => ids.Contains(a.calendar_event_id)).ToList();
            var byLocation = db.Calendar_Event_ByLocation.Where(a => ids.Contains(a.calendar_event_id)).ToList();
            var locations = db.Users.Where(u => userIds.Contains(u.user_id)).ToDictionary(u => u.user_id, u => u.user_location);
            var departments = db.User_Departments.Where(d => userIds.Contains(d.uid)).ToList();
            return locations.ToDictionary(u => u.Key, u =>
            {
                var deps = departments.Where(d => d.uid == u.Key).Select(d => (int?)d.depid).ToList();
                return events.Where(e => apply.Any(a => a.calendar_event_id == e.id && (deps.Contains(a.dept_id) || (a.loc_id != null && a.loc_id.ToString() == u.Value)))
                    || byLocation.Any(a => a.calendar_event_id == e.id && a.location_id.ToString() == u.Value)).ToList();
            });
        }
    }
}
