using System;
using System.Linq;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class WorkScheduleRepositry : IWorkScheduleRepositry
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public WorkScheduleRepositry(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        // The user's schedule limits in hours from the newest schedule row; the location's when the user has no schedule.
        // CheckCurrentDayAttendance.sql picks the daily limit the same way.
        public UserLimit GetUserLimits(int userId, DateTime date)
        {
            var limit = _db.Schedules.Where(s => s.user_id == userId).OrderByDescending(s => s.schedule_id)
                .Select(s => new UserLimit { daily = s.schedule_daily_limit, weekly = s.schedule_weekly_limit, monthly = s.schedule_monthly_limit }).FirstOrDefault();
            if (limit != null)
            {
                return limit;
            }
            return UserLocation(userId)
                .Select(l => new UserLimit { daily = l.schedule_daily_limit, weekly = l.schedule_weekly_limit, monthly = l.schedule_monthly_limit }).FirstOrDefault() ?? new UserLimit();
        }

        // The schedule start time of the user's location, for a user with no schedule or none in it; midnight when the location has none.
        public string GetLocationStartTime(int userId)
        {
            return UserLocation(userId).Select(l => l.schedule_start_time).FirstOrDefault() ?? "00:00";
        }

        private IQueryable<Location> UserLocation(int userId)
        {
            var location = _db.Users.Where(u => u.user_id == userId).Select(u => u.user_location).FirstOrDefault();
            return _db.Locations.Where(l => l.location_id.ToString() == location);
        }

        public object GetUserWorkScheduleData(string _location, string _departments, string _users, string _user_status)
        {
            return UsersFilter.WorkScheduleData(_db, _activeUser.company_key, _location, _departments, _users, _user_status);
        }
    }
}
