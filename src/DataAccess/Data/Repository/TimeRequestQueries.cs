using System;
using System.Collections.Generic;
using System.Linq;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    // Shared by the flex-time and over-time repositories.
    internal static class TimeRequestQueries
    {
        // Users matching the comma-separated location, department and user filters and the user status; empty means no filter.
        public static IQueryable<User> FilterUsers(ApplicationDbContext db, string _location, string _departments, string _users, string _user_status)
        {
            var users = db.Users.AsQueryable();
            if (!string.IsNullOrWhiteSpace(_location))
            {
                var locations = _location.Split(',').Select(s => s.Trim()).ToList();
                users = users.Where(u => locations.Contains(u.user_location));
            }
            if (!string.IsNullOrWhiteSpace(_departments))
            {
                var departments = Ids(_departments);
                users = users.Where(u => db.User_Departments.Any(d => d.uid == u.user_id && departments.Contains(d.depid)));
            }
            if (!string.IsNullOrWhiteSpace(_users))
            {
                var ids = Ids(_users);
                users = users.Where(u => ids.Contains(u.user_id));
            }
            if (int.TryParse(_user_status, out int status))
            {
                users = users.Where(u => u.status == status);
            }
            return users;
        }

        private static List<int> Ids(string list)
        {
            return list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToList();
        }

        // Lowers each day's worked minutes in the range to the given minutes.
        public static void Trim(ApplicationDbContext db, DateTime dateFrom, DateTime dateTo, string userId, double minutes)
        {
            int uid = int.Parse(userId);
            var days = db.Attendance.Where(a => a.user_id == uid && a.date >= dateFrom.Date && a.date <= dateTo.Date && a.total_worked_min > minutes).ToList();
            days.ForEach(a => a.total_worked_min = (int)Math.Round(minutes));
            db.SaveChanges();
        }

        // Raises each day's worked minutes in the range to the given minutes.
        public static void Raise(ApplicationDbContext db, DateTime dateFrom, DateTime dateTo, string userId, double minutes)
        {
            int uid = int.Parse(userId);
            var days = db.Attendance.Where(a => a.user_id == uid && a.date >= dateFrom.Date && a.date <= dateTo.Date && a.total_worked_min < minutes).ToList();
            days.ForEach(a => a.total_worked_min = (int)Math.Round(minutes));
            db.SaveChanges();
        }
    }
}
