using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class DepartmentRepository : IDepartmentRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public DepartmentRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object GetHierarchy(int userId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users)
        {
            throw new NotImplementedException();
        }

        public object GetDepartmentListing(int userId, int company_key, int pageSize, int pageNo, string searchQuery)
        {
            throw new NotImplementedException();
        }
    }
}
