using System;
using System.Linq;

namespace WebApi.DataAccess.Data.Repository
{
    // Shared by the flex-time and over-time repositories.
    internal static class TimeRequestQueries
    {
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
