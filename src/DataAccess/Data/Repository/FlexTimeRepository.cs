using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class FlexTimeRepository : IFlexTimeRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public FlexTimeRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to)
        {
            throw new NotImplementedException();
        }

        public object ShowPendingRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to, int userId, string _location, string _departments, string _users, string _user_status, string status)
        {
            throw new NotImplementedException();
        }

        public void SubtractOverTimefromAttandance(DateTime dateFrom, DateTime dateTo, string userId, double limit)
        {
            throw new NotImplementedException();
        }

        public void AddTimeToAttendanceIfLess(DateTime dateFrom, DateTime dateTo, string userId, double hours)
        {
            throw new NotImplementedException();
        }
    }
}
