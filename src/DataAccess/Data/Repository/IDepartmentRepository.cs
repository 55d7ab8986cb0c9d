/*
 * Declares department reads: a paged hierarchy for a user under location, department, user and
 * status filters, and a paged, searchable department listing for a company.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface IDepartmentRepository
    {
        object GetHierarchy(int userId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users);
        object GetDepartmentListing(int userId, int company_key, int pageSize, int pageNo, string searchQuery);
    }
}
