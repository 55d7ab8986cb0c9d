/*
 * Declares task-management reads: paged projects and user tasks with search and archive flags, a
 * task bar summary returned as dynamic, and limit and schedule data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface ITaskManagementRepository
    {
        object GetProjectListing(int pageNo, int pageSize, string searchQuery, bool? viewArchived);
        object GetUserTasks(int pageNo, int pageSize, string searchQuery, int? projectId, bool? viewArchived, bool listing);
        dynamic GetTaskBarSummary(bool appData);
        object GetLimitAndSchedule();
    }
}
