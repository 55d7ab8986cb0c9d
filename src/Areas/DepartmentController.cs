/*
 * Serves the authenticated department endpoints under api/v1/Department. They list the departments
 * the signed-in user may see, page hierarchy and listing results through the department
 * repository, and create, rename and soft-delete departments. Most actions read the caller's id
 * and company key from the injected ActiveUser and scope queries to that company. GetByLocation
 * picks which departments are visible from the access_level on the caller's role permission row.
 * DeleteDepartment instead checks the delete flag on a different role permission row. Writes go
 * through the shared ApplicationDbContext, and each saved write is then logged with the controller
 * and action names taken from route data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;

namespace WebApi.Areas
{
    /// <summary>
    /// Every action requires an authenticated caller, and the route template resolves to
    /// api/v1/Department from the class name.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class DepartmentController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Supplies the caller's UserId and company_key to every action except AllDepartments,
        /// which takes an ActiveUser from the service container as a parameter instead.
        /// </summary>
        private ActiveUser _activeUser;
        private IDepartmentRepository _departmentRepository;

        private readonly ILoggingHelper _logger;

        public DepartmentController(ApplicationDbContext dbContext, ActiveUser activeUser, IDepartmentRepository departmentRepository, ILoggingHelper logging)
        {
            _context = dbContext;
            _activeUser = activeUser;
            _departmentRepository = departmentRepository;
            _logger = logging;


        }

        [HttpGet("location/{id}")]
        public async Task<IActionResult> GetByLocation([FromRoute] int id)
        {
            // Loads the caller's user row, whose role_id and user_location drive the branches
            // below.
            var UserRecord = _context.Users.Find(_activeUser.UserId);

            // Reads the access level from the caller's role permission row with module_id 6 and
            // permission_id 6. A missing row yields an empty string, which matches none of the
            // named levels and falls through to the user's own department links. The comparisons
            // below lowercase the value, so "All" and "ALL" both select the first branch.
            var accessLevel = _context.Role_Permissions.Where(x => x.module_id == 6 && x.permission_id == 6 && x.role_id == UserRecord.role_id).FirstOrDefault()?.access_level ?? "";




            if (accessLevel.ToLower() == "all")
            {
                // The "all" level returns every non-deleted department in the caller's company,
                // projected to id and name and sorted by name.
                var deps = _context.Departments.
              Where(e => e.company_key == _activeUser.company_key && e.is_deleted == false).
              Select(
              e => new
              {
                  id = e.department_id,
                  name = e.department_name
              }
              ).OrderBy(d => d.name).ToList();

                return Ok(deps);
            }

            if (accessLevel.ToLower() == "locations")
            {
                // The "locations" level keeps non-deleted departments whose location equals the
                // caller's user_location.
                var deps = _context.Departments.
              Where(x => (x.location == UserRecord.user_location && x.is_deleted == false)).
              Select(
              e => new
              {
                  id = e.department_id,
                  name = e.department_name
              }
              ).OrderBy(d => d.name).ToList();

                return Ok(deps);
            }

            if (accessLevel.ToLower() == "custom")
            {
                // The "custom" level joins departments to custom permission rows on entity_id,
                // then to role permission rows on permission_id. It keeps rows where both
                // permission rows belong to the caller's role and the custom row's permission_id
                // is 6.
                var deps = _context.Departments.
                     Join(_context.Role_Custom_Permissions, etr => etr.department_id, ud => ud.entity_id, (etr, ud) => new { etr, ud })
                    .Join(_context.Role_Permissions, etr => etr.ud.permission_id, rp => rp.permission_id, (etr, rp) => new { etr, rp })
                    .Where(x => ((x.rp.role_id == UserRecord.role_id) && (x.etr.ud.role_id == UserRecord.role_id) && (x.etr.ud.permission_id == 6) && (x.etr.etr.is_deleted == false)))
                    .Select(
                     e => new
                     {
                         id = e.etr.etr.department_id,
                         name = e.etr.etr.department_name
                     }
                     ).OrderBy(d => d.name).ToList();

                return Ok(deps);


            }

            // Any other level, including the empty one, returns only non-deleted departments
            // linked to the caller in User_Departments through depid and uid.
            var user_deps = _context.Departments
                                  .Join(_context.User_Departments, etr => etr.department_id, ud => ud.depid, (etr, ud) => new { etr, ud })
                                .Where(x => ((x.ud.uid == UserRecord.user_id) && (x.etr.is_deleted == false)))
                            .Select(
                        e => new
                        {
                            id = e.etr.department_id,
                            name = e.etr.department_name
                        }
                        ).OrderBy(d => d.name).ToList();

            return Ok(user_deps);



        }

        [HttpGet("all")]
        public async Task<IActionResult> AllDepartments([FromServices] ActiveUser activeUser)
        {
            // Returns whole Department entities rather than the id and name projection used by
            // GetByLocation.
            List<Department> departments = await _context.Departments.Where(e => e.company_key == activeUser.company_key && e.is_deleted == false).OrderBy(d => d.department_name).ToListAsync();
            return Ok(departments);
        }

        [HttpGet("GetHierarchy")]
        public IActionResult GetHierarchy(int pageNo = 1, int pageSize = 10, string _users = null, string _location = null, string _departments = null, string _user_status = null)
        {
            try
            {
                // The filters are passed on as raw strings, and their parsing and paging happen
                // inside the repository; note that user status comes before the page values in
                // this call.
                var record = _departmentRepository.GetHierarchy(_activeUser.UserId, _user_status, pageNo, pageSize, _location, _departments, _users);
                return new JsonResult(record);
            }
            catch (Exception)
            {
                // Any exception becomes an HTTP 500 with a fixed message, and no exception details
                // are returned or logged here.
                return new JsonResult(new { statusCode = 500, Message = "Hierarchy could not be loaded" }) { StatusCode = 500 };
            }

        }

        [HttpGet("DepartmentListing")]
        public async Task<IActionResult> DepartmentListing(int pageNo = 1, int pageSize = 10, string searchQuery = null)
        {
            // Here pageSize is passed before pageNo, the reverse of the order used by
            // GetHierarchy.
            var result = _departmentRepository.GetDepartmentListing(_activeUser.UserId, _activeUser.company_key, pageSize, pageNo, searchQuery);
            return new JsonResult(result);
        }


        [HttpPost("CreateDepartment")]
        public async Task<IActionResult> CreateDepartment(Department_Dto department)
        {
            // The name match is case-insensitive because both sides are lowercased, and
            // soft-deleted departments are ignored, so a deleted department's name can be reused.
            var alreadyexists = _context.Departments.Where(e => e.department_name.ToLower() == department.name.ToLower() && e.company_key == _activeUser.company_key && e.is_deleted==false).FirstOrDefault();
           
            if (alreadyexists != null)
            {
                // This JsonResult sets no StatusCode, so the HTTP status stays 200 and the 400
                // appears only in the body; the same holds for the other responses without
                // StatusCode.
                return new JsonResult(new { statusCode = 400, Message = "Department Already Exists" });
            }
            // A new department starts with total_user as the string "0" and an empty location,
            // while location_name and manager_name come from the DTO.
            Department departmentEntity = new Department
            {
                department_name = department.name,
                is_deleted = false,
                location_name = department.location,
                manager_name=department.manager,
                total_user = "0",
                location="",
                company_key=_activeUser.company_key
            };      
            // Marking the entity Added and saving lets the database assign department_id, which
            // the log call then reads.
            _context.Entry(departmentEntity).State = EntityState.Added;
            _context.SaveChanges();
            _logger.addLog(ControllerContext.RouteData.Values["controller"].ToString(), ControllerContext.RouteData.Values["action"].ToString(), "update", departmentEntity.department_id,"");
            return new JsonResult(new { statusCode = 200, Message = "Department created successfully" });

        }


        [HttpPut("UpdateDepartment")]
        public async Task<IActionResult> UpdateDepartment(Department_Dto department)
        {

            // The department being updated is excluded, so saving it under its own name, or
            // changing only its case, passes this check.
            var alreadyexists = _context.Departments.Where(e => e.department_name.ToLower() == department.name.ToLower() && e.department_id != department.department_id && e.company_key == _activeUser.company_key && e.is_deleted == false).FirstOrDefault();
            if (alreadyexists != null)
            {
            
                return new JsonResult(new { statusCode = 400, Message = "Department exist with this name" });
            }
            // This lookup does not filter on is_deleted, so a soft-deleted department can still be
            // edited.
            Department departmentEntity = _context.Departments.Where(e => e.department_id == department.department_id && e.company_key == _activeUser.company_key).FirstOrDefault();
          
            if (departmentEntity == null)
            {
                return new JsonResult(new { statusCode = 404, Message = "Department Not Found" });
            }
            // The old name is kept before it is overwritten so the log entry can record both the
            // old and the new value.
            string olddepartmentname = departmentEntity.department_name;
            departmentEntity.department_name = department.name;
            departmentEntity.location_name = department.location;
            departmentEntity.manager_name = department.manager;         
            _context.Entry(departmentEntity).State = EntityState.Modified;
            _context.SaveChanges();
            _logger.addLog(ControllerContext.RouteData.Values["controller"].ToString(), ControllerContext.RouteData.Values["action"].ToString(), "update", departmentEntity.department_id,"old: '"+olddepartmentname+"', new: '"+department.name+"'");
            return new JsonResult(new { statusCode = 200, Message = "Department updated successfully" });

        }

        [HttpDelete("DeleteDepartment")]
        public async Task<IActionResult> DeleteDepartment(int depId = 0, int altDepId=0)
        {
            // Joins the caller's user row to its role's permission row with permission_id 10 and
            // returns that row's four CRUD flags.
            var permission = (from u in _context.Users
                          join r in _context.Role_Permissions
                          on new { u.role_id, permission_id = 10 } equals new { r.role_id, r.permission_id }
                          where u.user_id == _activeUser.UserId
                          select new { r.create, r.read, r.update, r.delete })
                          .FirstOrDefault();

            // A missing row or a false delete flag refuses the request; the body says 404 while
            // the HTTP status stays 200.
            if (permission == null || !permission.delete)
            {
                return new JsonResult(new { statusCode = 404, Message = "You don't have permission to delete" });
            }

            // Only a non-deleted department in the caller's company qualifies, so deleting an
            // already deleted department reports Not Found.
            var departmentEntity = _context.Departments.Where(e => e.department_id == depId && e.company_key == _activeUser.company_key && e.is_deleted==false).FirstOrDefault();

            if (departmentEntity != null)
            {
                // This is a soft delete: the row stays and only is_deleted is set, and nothing is
                // written until SaveChanges.
                departmentEntity.is_deleted = true;
                _context.Entry(departmentEntity).State = EntityState.Modified;
                // When altDepId is 0 or less, members keep their links to the deleted department.
                if (altDepId > 0)
                {
                    // The alternate department must belong to the same company, but this check
                    // does not look at its is_deleted flag.
                    if (!_context.Departments.Any(e => e.department_id == altDepId && e.company_key == _activeUser.company_key))
                    {
                        // Returning here skips SaveChanges, so the soft delete set above is not
                        // saved.
                        return new JsonResult(new { statusCode = 404, Message = "Alternate Department Not Found" }) { StatusCode = 404 };
                    }
                    // Every membership row pointing at depId is reassigned; for example, deleting
                    // department 5 with altDepId 8 moves each of its users from 5 to 8.
                    var users = _context.User_Departments.Where(e => e.depid == depId).ToList();

                    foreach (var user in users)
                    {
                        user.depid = altDepId;
                        _context.Entry(user).State = EntityState.Modified;
                    }
                }
                // A single SaveChanges commits the deletion flag and all reassignments together.
                _context.SaveChanges();
                _logger.addLog(ControllerContext.RouteData.Values["controller"].ToString(), ControllerContext.RouteData.Values["action"].ToString(), "delete", departmentEntity.department_id,"");

                return new JsonResult(new { statusCode = 200, Message = "Department Deleted Successfully" });
            }
            else
            {
                return new JsonResult(new { statusCode = 404, Message = "Department Not Found" });
            }


        }
    }
}
