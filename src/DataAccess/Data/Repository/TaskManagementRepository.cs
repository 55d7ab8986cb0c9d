using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class TaskManagementRepository : ITaskManagementRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public TaskManagementRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object GetProjectListing(int pageNo, int pageSize, string searchQuery, bool? viewArchived)
        {
            throw new NotImplementedException();
        }

        public object GetUserTasks(int pageNo, int pageSize, string searchQuery, int? projectId, bool? viewArchived, bool listing)
        {
            throw new NotImplementedException();
        }

        public dynamic GetTaskBarSummary(bool appData)
        {
            throw new NotImplementedException();
        }

        public object GetLimitAndSchedule()
        {
            throw new NotImplementedException();
        }
    }
}
