using System;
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

        public UserLimit GetUserLimits(int userId, DateTime date)
        {
            throw new NotImplementedException();
        }

        public object GetUserWorkScheduleData(string _location, string _departments, string _users, string _user_status)
        {
            return UsersFilter.WorkScheduleData(_db, _activeUser.company_key, _location, _departments, _users, _user_status);
        }
    }
}
