using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.DataModels;
using WebApi.Models.ViewModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class PayrollRepository : IPayrollRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public PayrollRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public List<CalendarEvent_DTO> GetUserHolidays(int userId, DateTime startDate, DateTime endDate)
        {
            return RepositoryScope.Holidays(_db, new List<int> { userId }, startDate, endDate).GetValueOrDefault(userId, new List<Calendar_Event>()).Select(RepositoryScope.ToDto).ToList();
        }

        public List<Get_Payroll_Listing_Temp> GetPayroll(int userId, string _location, string _departments, string _users, string payroll_period, string _payroll_types, string _user_status, string _date_from, string _date_to, string _user_type)
        {
            throw new NotImplementedException();
        }

        public List<Get_Payroll_History> GetHistory(int userId, string _location, string _departments, string _users, string payroll_period, string _payroll_types, string _user_status, string _date_from, string _date_to, string _user_type)
        {
            throw new NotImplementedException();
        }

        public List<User_PayRoll_Data> GetUserPayRollData(string _location, string _departments, string _users, string _user_status)
        {
            throw new NotImplementedException();
        }
    }
}
