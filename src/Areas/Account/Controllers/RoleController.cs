/*
 * Serves the role administration API: listing roles by precedence, creating, reordering, reading
 * and updating a role with its per-module permission grid, reading custom department entries and
 * soft-deleting roles. Each write action first asks the context for the caller's permission via
 * ActiveUserPermission(3) and checks the create, update or delete flag that fits the action. Role
 * permissions link a role, a module and a permission row. GetRole returns them as a left join, and
 * UpdateRole takes that same shape back. The tenant of new roles and the precedence shift both
 * come from the injected ActiveUser's company_key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using EnumsNET;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApi.DataAccess.Data;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas.Account.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class RoleController : Controller
    {
        #region Props
        /// <summary>
        /// Shared by every action; entity states set in a loop are only written when SaveChanges
        /// runs.
        /// </summary>
        private ApplicationDbContext _context { get; set; }
        /// <summary>
        /// Supplies company_key, which is used as the tenant_id for new roles and for precedence
        /// shifts.
        /// </summary>
        private ActiveUser _activeUser;

        /// <summary>
        /// Each member carries a comma-separated Description string that EnumsNET can read back
        /// with AsString(EnumFormat.Description).
        /// </summary>
        public enum RoleDefaulPermission
        {
            [Description("1,2,3")]
            user = 1,
            [Description("4,5,6")]
            manager = 2,
            [Description("7,8,9")]
            owner = 3,
        }

        #endregion

        public RoleController(ApplicationDbContext context, ActiveUser activeUser)
        {
            _context = context;
            _activeUser = activeUser;
        }

        #region Roles

        [HttpGet]
        public IActionResult GetRoles()
        {
            // Highest precedence first; no tenant or deletion filter is applied here.
            var roles = _context.Roles.OrderByDescending(e => e.precedence).ToList();
            return new JsonResult(roles);
        }

        [HttpPost]
        public IActionResult AddRole([FromBody] Role role)
        {
            var permission = _context.ActiveUserPermission(3);
            if (permission == null || !permission.create)
            {
                return Forbid();
            }
            // The tenant is taken from the caller, so any tenant_id in the posted body is
            // replaced.
            role.tenant_id = _activeUser.company_key;
            _context.Entry(role).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            _context.SaveChanges();

            // Runs at once, outside SaveChanges, and shifts every role of the tenant up by one,
            // including the role just saved. A role posted with precedence 0 ends at 1. The
            // tracked role object is not refreshed, so the returned JSON keeps the posted value.
            _context.Database.ExecuteSqlRaw("Update Roles Set precedence = precedence + 1  where tenant_id = {0}", _activeUser.company_key);

            // Looks up the role now at precedence 1, which is the new role in the precedence-0
            // case above.
            AddPermissionsManual(1);
            return new JsonResult(role);
        }

        /// <summary>
        /// Adds a Role_Permission row for every permission of every module for the non-deleted role
        /// at the given precedence in the caller's tenant. Each row starts with all four flags
        /// false and access_level "Self". It needs such a role to exist, since role.id is read for
        /// each row. All rows are saved with one SaveChanges at the end.
        /// </summary>
        private void AddPermissionsManual(int precedence)
        {
            string roleStr = RoleDefaulPermission.user.AsString(EnumFormat.Description);
            // add normal user default permissions
            var role = _context.Roles.Where(x => x.precedence == precedence && x.tenant_id == _activeUser.company_key && x.is_deleted == false).FirstOrDefault();
            var modules = _context.Modules.ToList();
            foreach (var module in modules)
            {
                var permissions = _context.Permissions.Where(x => x.module_id == module.id).ToList();
                foreach (var perm in permissions)
                {
                    var role_permission = new Role_Permission();
                    role_permission.module_id = module.id;
                    role_permission.permission_id = perm.id;
                    role_permission.role_id = role.id;
                    role_permission.create = false;
                    role_permission.update = false;
                    role_permission.delete = false;
                    role_permission.read = false;
                    role_permission.access_level = "Self";
                    _context.Entry(role_permission).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                }
            }

            _context.SaveChanges();
        }

        [HttpPut("Sort")]
        public IActionResult SortRole([FromBody] List<RoleDTO> roles)
        {
            var permission = _context.ActiveUserPermission(3);
            if (permission == null || !permission.update)
            {
                return Forbid();
            }
            // Each posted id is loaded with Find and given its new precedence. Nothing is written
            // until the single SaveChanges below, so the whole reorder is saved together.
            roles.ForEach(e =>
            {
                Role role = _context.Roles.Find(e.id);
                role.precedence = e.precedence;
                _context.Entry(role).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            });

            _context.SaveChanges();

            return Ok();
        }

        [HttpGet("{roleId}")]
        public IActionResult GetRole([FromRoute] int roleId)
        {
            // Roles are materialised first, so the projection runs in memory. Each module then
            // issues its own permission query.
            var roles = _context.Roles
                .Where(r => r.id == roleId).ToList()
                .Select(r => new GetRolePermission
                {
                    id = r.id,
                    role = r.name,
                    role_type = r.role_type,
                    is_managerial = r.is_managerial,
                    Modules = _context.Modules.ToList()
                    .Select(m => new Module_View
                    {
                        id = m.id,
                        name = m.name,
                        sort_order = m.sort_order,
                        Permissions = (from p in _context.Permissions.Where(p => p.module_id == m.id)
                                       join rp in _context.Role_Permissions
                                       on new { id = p.id, role_id = roleId } equals new { id = rp.permission_id, role_id = rp.role_id } into f1
                                       from f1f in f1.DefaultIfEmpty()
                                       select new Role_Permission_View
                                       {
                                           // Left join on permission id and the requested roleId:
                                           // permissions with no Role_Permission row still appear,
                                           // with null flags and access level. role_permission_id
                                           // is filled from the joined role_id, so null means no
                                           // row exists yet; UpdateRole uses exactly that test.
                                           permission_id = p.id,
                                           create_view = p.create_view,
                                           read_view = p.read_view,
                                           update_view = p.update_view,
                                           delete_view = p.delete_view,
                                           access_level = f1f.access_level,
                                           role_permission_id = f1f.role_id,
                                           name = p.name,
                                           access_level_view = p.access_level_view,
                                           read = f1f.read,
                                           create = f1f.create,
                                           update = f1f.update,
                                           delete = f1f.delete
                                       }).ToList()
                    })
                    .OrderBy(o => o.sort_order)
                    .ToList()
                }).FirstOrDefault();

            // Serialises null when no role has this id.
            return new JsonResult(roles);
        }

        [HttpPut]
        public IActionResult UpdateRole([FromBody] GetRolePermission permissions)
        {
            var permission = _context.ActiveUserPermission(3);
            if (permission == null || !permission.update)
            {
                return Forbid();
            }
            var role_id = 0;
            role_id = permissions.id;

            var role = _context.Roles.Find(role_id);

            if (role == null)
            {
                return NotFound();
            }

            role.name = permissions.role;
            role.is_managerial = permissions.is_managerial;
            // A null role_type falls back to "User".
            role.role_type = permissions.role_type == null ? "User" : permissions.role_type;

            permissions.Modules.ForEach(e => e.Permissions.ForEach(p =>
            {
                var role_permission = new Role_Permission();

                // A non-null value means a row was found by GetRole, so it is reloaded by
                // permission and role and updated. Otherwise a new row is built with the module id
                // taken from the enclosing module.
                if (p.role_permission_id != null)
                {
                    role_permission = _context.Role_Permissions.Where(q => q.permission_id == p.permission_id && q.role_id == role_id).FirstOrDefault();
                    _context.Entry(role_permission).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                }
                else
                {
                    role_permission.module_id = e.id;
                    role_permission.permission_id = p.permission_id;
                    role_permission.role_id = role_id;
                    _context.Entry(role_permission).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                }
                // Missing flags are stored as false, so an omitted value revokes that right.
                role_permission.read = (p.read.HasValue ? p.read.Value : false);
                role_permission.update = (p.update.HasValue ? p.update.Value : false);
                role_permission.delete = (p.delete.HasValue ? p.delete.Value : false);
                role_permission.create = (p.create.HasValue ? p.create.Value : false);

                role_permission.access_level = p.access_level;

                //ID of custom department 
                if (p.access_level == "Custom" && p.custom_department_ids != null && p.custom_department_ids.Count > 0)
                {
                    // Custom departments are replaced, not merged. Old rows are deleted at once by
                    // raw SQL, then the posted ids are added. If access is Custom but the list is
                    // null or empty, the stored departments are left as they are.
                    _context.Database.ExecuteSqlRaw("delete from Role_Custom_Permissions where role_id = {0} and permission_id = {1}", role_id, p.permission_id);

                    foreach (var dept_id in p.custom_department_ids)
                    {
                        var custom_permission = new Role_Custom_Permission();
                        custom_permission.entity_id = dept_id;
                        custom_permission.role_id = role_id;
                        custom_permission.permission_id = p.permission_id;
                        _context.Entry(custom_permission).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                    }
                    // This save also writes every role permission change queued so far in the
                    // loop, not just the custom rows.
                    _context.SaveChanges();
                }

            }));


            _context.SaveChanges();

            // Echoes the posted body; it does not re-read the saved rows.
            return new JsonResult(permissions);
        }

        [HttpGet("custom/{role_id}/{permission_id}")]
        public async Task<IActionResult> GetCustomPermissions([FromRoute] int role_id, [FromRoute] int permission_id)
        {
            // Rows whose role id has no Roles entry are left out.
            var permissions = await _context.Role_Custom_Permissions.Where(e => e.role_id == role_id && e.permission_id == permission_id && _context.Roles.Any(r => r.id == e.role_id)).ToListAsync();
            return Ok(permissions);
        }

        [HttpPost("delete/{existingRoleID}/{newRoleID}")]
        public IActionResult DeleteRole(int existingRoleID, int newRoleID)
        {
            var permission = _context.ActiveUserPermission(3);
            if (permission == null || !permission.delete)
            {
                return Forbid();
            }
            try
            {
                var role = _context.Roles.FirstOrDefault(r => r.id == existingRoleID);
                if (role == null || !_context.Roles.Any(r => r.id == newRoleID))
                {
                    return NotFound();
                }
                // Soft delete: the row stays and only is_deleted is set. Users on this role move
                // to newRoleID, which only has to exist.
                role.is_deleted = true;
                _context.Entry(role).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                var existingUsers = _context.Users.Where(u => u.role_id == existingRoleID).ToList();
                foreach (var item in existingUsers)
                {
                    item.role_id = newRoleID;
                    _context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                };

                // The role flag and all user moves are saved in one call. Any exception in this
                // block, including a failure here, becomes a 400 with no body.
                _context.SaveChanges();
            }
            catch (Exception)
            {
                return BadRequest();
            }
            return Ok();
        }
        #endregion
    }
}
