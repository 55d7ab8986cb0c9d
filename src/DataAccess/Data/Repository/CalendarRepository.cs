using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }

        public object GetUserDataCalender(int departmentId, string _location, string _departments, string _users, string _user_status)
        {
            throw new NotImplementedException();
        }

        public object GetADaySummary(DateTime startDate, DateTime endDate, int departmentId, string _location, string _departments, string _users, string _user_status)
        {
            throw new NotImplementedException();
        }
    }
}
