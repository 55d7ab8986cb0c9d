/*
 * Lists a company's users and departments in pages. GetHierarchy takes the users who share a
 * department with the given user and applies the shared filters. For one page it loads their
 * departments and the managerial users of those departments in two more queries, then joins them
 * in memory. GetDepartmentListing pages the company's departments with an optional text search and
 * a per-department user count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            // These are the departments of the userId argument, not of the active user. That user
            // also passes the next test when it belongs to one of them.
            var myDepartments = _db.User_Departments.Where(d => d.uid == userId).Select(d => d.depid).ToList();
            var query = _db.Users.Where(u => u.company_key == _activeUser.company_key && _db.User_Departments.Any(d => d.uid == u.user_id && myDepartments.Contains(d.depid)))
                .Filter(_db, _location, _departments, _users, _user_status);
            // total counts every match before paging.
            int total = query.Count();
            // Pages start at 1, and pageNo 0 or below acts as 1. Example: pageNo 3 with pageSize
            // 20 skips 40 rows.
            var users = query.OrderBy(u => u.user_name).Skip((Math.Max(pageNo, 1) - 1) * pageSize).Take(pageSize)
                .Select(u => new
                {
                    u.user_id,
                    u.user_name,
                    u.user_email,
                    u.user_photo,
                    u.user_position,
                    role = _db.Roles.Where(r => r.id == u.role_id).Select(r => r.name).FirstOrDefault()
                }).ToList();
            var ids = users.Select(u => u.user_id).ToList();
            // All departments of the page's users, not only the ones shared with userId.
            var memberships = (from ud in _db.User_Departments
                               join d in _db.Departments on ud.depid equals d.department_id
                               where ids.Contains(ud.uid)
                               select new { ud.uid, d.department_id, d.department_name }).ToList();
            var depIds = memberships.Select(m => m.department_id).Distinct().ToList();
            // Users whose role is managerial in any of those departments.
            var managers = (from ud in _db.User_Departments
                            join u in _db.Users on ud.uid equals u.user_id
                            join r in _db.Roles on u.role_id equals r.id
                            where r.is_managerial && depIds.Contains(ud.depid)
                            select new { ud.depid, u.user_id, u.user_name }).ToList();
            var data = users.Select(u =>
            {
                var deps = memberships.Where(m => m.uid == u.user_id).ToList();
                // A user's managers are the managerial users of any of its departments, except
                // itself. Distinct on the anonymous type drops a manager reached through two
                // departments.
                return new
                {
                    u.user_id,
                    u.user_name,
                    u.user_email,
                    u.user_photo,
                    u.user_position,
                    u.role,
                    departments = deps.Select(d => new { id = d.department_id, name = d.department_name }),
                    managers = managers.Where(m => m.user_id != u.user_id && deps.Any(d => d.department_id == m.depid))
                        .Select(m => new { m.user_id, m.user_name }).Distinct()
                };
            }).ToList();
            return new { total_records = total, data };
        }

        public object GetDepartmentListing(int userId, int company_key, int pageSize, int pageNo, string searchQuery)
        {
            var query = _db.Departments.Where(d => d.company_key == company_key);
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // The search text is matched as a substring of the department name, its stored
                // location name or its manager name.
                query = query.Where(d => d.department_name.Contains(searchQuery) || d.location_name.Contains(searchQuery) || d.manager_name.Contains(searchQuery));
            }
            int total = query.Count();
            // When location_name is null, the location is looked up by comparing the location id
            // as text with the stored location string. total_users counts membership rows whose
            // user is found in Users.
            var data = query.OrderBy(d => d.department_name).Skip((Math.Max(pageNo, 1) - 1) * pageSize).Take(pageSize)
                .Select(d => new
                {
                    d.department_id,
                    d.department_name,
                    location = d.location_name ?? _db.Locations.Where(l => l.location_id.ToString() == d.location).Select(l => l.location_name).FirstOrDefault(),
                    manager = d.manager_name,
                    total_users = _db.User_Departments.Count(ud => ud.depid == d.department_id && _db.Users.Any(u => u.user_id == ud.uid))
                }).ToList();
            return new { total_records = total, data };
        }
    }
}
