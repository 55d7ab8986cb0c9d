/*
 * Serves authorized HTTP endpoints that read and maintain time-off policies and their links to
 * locations and departments, all through the injected ApplicationDbContext. The read endpoints
 * return JSON. GetUserPolicies picks the current user's policies in tiers: first department links,
 * then location links, then policies with no link at all. Create, update and delete first require
 * the update flag of ActiveUserPermission(4). Links travel as comma-separated id strings, both in
 * GetPolicies output and in the DTO, and are stored as Location_Policy and Department_Policy rows
 * tagged policy_type "Time Off".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApi.DataAccess.Data;
using WebApi.Models;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.TimeRequests;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas.Policies.Controllers
{
   /// <summary>
   /// Every action requires an authenticated caller, and each route sits under the
   /// api/v1/Policies/TimeOffPolicy prefix.
   /// </summary>
   [Authorize]
   [Route("api/v1/Policies/[controller]")]
   [ApiController]
   public class TimeOffPolicyController : ControllerBase
   {
      private readonly ApplicationDbContext _context;
      /// <summary>
      /// Supplies the UserId that GetUserPolicies uses to find the caller's departments and
      /// location.
      /// </summary>
      private ActiveUser _activeUser;

      public TimeOffPolicyController(ApplicationDbContext context, ActiveUser activeUser)
      {
         _context = context;
         _activeUser = activeUser;
      }

      /// <summary>
      /// Returns every time-off type ordered by sort_order, with no filtering.
      /// </summary>
      [HttpGet, Route("GetTimeOffTypes")]
      public async Task<IActionResult> GetTimeOffTypes()
      {
         List<Time_Off_Type> rtnValue = _context.Time_Off_Types.OrderBy(t => t.sort_order).ToList();
         return new JsonResult(rtnValue);
      }

      [HttpGet, Route("GetLocations")]
      public async Task<IActionResult> GetLocations()
      {
         // Projects only the id and name columns, so the JSON holds just those two fields per
         // location.
         var locations = _context.Locations
            .Select(l => new { l.location_id, l.location_name })
            .ToList();

         return new JsonResult(locations);
      }

      [HttpGet, Route("GetPolicies")]
      public async Task<IActionResult> GetPolicies(int timeOffTypeId)
      {
         // Filters to policies of one time-off type, sorted by name for display.
         var policiesQuery = _context.Time_Off_Policies
             .Where(p => p.time_off_type_id == timeOffTypeId)
             .OrderBy(p => p.name);

         // Pairs each policy with its linked ids joined by commas, so locations 3 and 7 give "3,7"
         // and no links give "". CreatePolicy and UpdatePolicy split strings in this same format.
         var policyDetails = policiesQuery
             .Select(p => new
             {
                policy = p,
                assigned_locations = String.Join(',', _context.Location_Policies
                     .Where(l => l.policy_id == p.id && l.policy_type == "Time Off")
                     .Select(l => l.location_id).ToList()),
                assigned_departments = String.Join(',', _context.Department_Policies
                     .Where(l => l.policy_id == p.id && l.policy_type == "Time Off")
                     .Select(l => l.department_id).ToList())
             })
             .ToList();

         return new JsonResult(policyDetails);
      }



      [HttpGet, Route("GetUserPolicies")]
      public async Task<IActionResult> GetUserPolicies()
      {
         //Get policies assigned to user's department
         var userDepartments = (from u in _context.User_Departments where u.uid == _activeUser.UserId select u.depid).ToList();
         // Joins department links to their policies for any department the user belongs to.
         // Distinct compares the anonymous objects by value, so a policy linked to two of the
         // user's departments appears once.
         var departmentPolicies = (from lp in _context.Department_Policies
                                   join tp in _context.Time_Off_Policies on lp.policy_id equals tp.id
                                   where userDepartments.Contains(lp.department_id) && lp.policy_type == "Time Off"
                        select new
                        {
                           id = tp.id,
                           time_off_type_id = tp.time_off_type_id,
                           name = tp.name,
                           description = tp.description,
                           is_allowed = tp.is_allowed,
                           advance_notice_hrs = tp.advance_notice_hrs,
                           special_concession_allowed = tp.special_concession_allowed,
                           department_multiple_user_can_apply = tp.department_multiple_user_can_apply,
                           department_maximum_time_off_percentage = tp.department_maximum_time_off_percentage,
                           department_restrict_or_alert_on_limit = tp.department_restrict_or_alert_on_limit,
                           rendering_for = "Department"
                        })
                        .Distinct()
                        .ToList();

         // A non-empty department tier is returned as is, and location links are not consulted
         // even if the user also has some.
         if(departmentPolicies.Count() > 0)
         {
            return new JsonResult(departmentPolicies);
         }

         //If it doesn't have department policies, fallback to loaction policies
         var userLocation = (from u in _context.Users where u.user_id == _activeUser.UserId select u.user_location).FirstOrDefault();
         // Uses the user's stored location, converted to an integer, to find location-linked
         // policies. The shape matches the department tier except that rendering_for is
         // "Location".
         var locationPolicies = (from lp in _context.Location_Policies
                                   join tp in _context.Time_Off_Policies on lp.policy_id equals tp.id
                                   where lp.location_id == Convert.ToInt32(userLocation) && lp.policy_type == "Time Off"
                                   select new
                                   {
                                      id = tp.id,
                                      time_off_type_id = tp.time_off_type_id,
                                      name = tp.name,
                                      description = tp.description,
                                      is_allowed = tp.is_allowed,
                                      advance_notice_hrs = tp.advance_notice_hrs,
                                      special_concession_allowed = tp.special_concession_allowed,
                                      department_multiple_user_can_apply = tp.department_multiple_user_can_apply,
                                      department_maximum_time_off_percentage = tp.department_maximum_time_off_percentage,
                                      department_restrict_or_alert_on_limit = tp.department_restrict_or_alert_on_limit,
                                      rendering_for = "Location"
                                   })
                                  .Distinct()
                                  .ToList();
         // Returns the location tier only when the department tier was empty and this one is not.
         if (locationPolicies.Count() > 0)
         {
            return new JsonResult(locationPolicies);
         }

         //If it doesn't have location policies, fallback to all company policies
         var timeOffPolicyIds = new List<int>();
         // Gathers the id of every policy that has any "Time Off" location or department link
         // anywhere. Duplicates are harmless because the list is only used through Contains.
         foreach (var p in _context.Location_Policies.Where(l => l.policy_type == "Time Off").ToList())
         {
            timeOffPolicyIds.Add(p.policy_id);
         }
         foreach (var p in _context.Department_Policies.Where(l => l.policy_type == "Time Off").ToList())
         {
            timeOffPolicyIds.Add(p.policy_id);
         }

         // The company-wide tier is every policy with no link of any kind. Each policy yields one
         // row, so no Distinct is applied here.
         var allCompanyPolicies = (from tp in _context.Time_Off_Policies
                            where !timeOffPolicyIds.Contains(tp.id)
                            select new
                            {
                               id = tp.id,
                               time_off_type_id = tp.time_off_type_id,
                               name = tp.name,
                               description = tp.description,
                               is_allowed = tp.is_allowed,
                               advance_notice_hrs = tp.advance_notice_hrs,
                               special_concession_allowed = tp.special_concession_allowed,
                               department_multiple_user_can_apply = tp.department_multiple_user_can_apply,
                               department_maximum_time_off_percentage = tp.department_maximum_time_off_percentage,
                               department_restrict_or_alert_on_limit = tp.department_restrict_or_alert_on_limit,
                               rendering_for = "AllCompany"
                            })
                               .ToList();

         return new JsonResult(allCompanyPolicies);
      }

      [HttpPost, Route("CreatePolicy")]
      public async Task<IActionResult> CreatePolicy(Time_Off_Policy_DTO payload)
      {
         // Both a missing permission record and one with update false end in Forbid before
         // anything is written.
         var permission = _context.ActiveUserPermission(4);
         if (permission == null || !permission.update)
         {
            return Forbid();
         }
         // The policy is saved on its own first so that, if its key is store-generated,
         // payload.policy.id holds the new key before link rows reference it.
         _context.Time_Off_Policies.Add(payload.policy);
         _context.SaveChanges();

         // Each comma-separated id becomes one link row, so "4,9" creates two. A non-numeric entry
         // makes Convert.ToInt32 throw, and by then the policy row is already committed without
         // links.
         if (payload.assigned_locations.Length > 0)
         {
            var locations = payload.assigned_locations.Split(',');
            foreach (var location_id in locations)
            {
               var location_policy = new Location_Policy();
               location_policy.location_id = Convert.ToInt32(location_id);
               location_policy.policy_id = payload.policy.id;
               location_policy.policy_type = "Time Off";
               // Setting the state to Added only queues the insert. The rows are written by the
               // SaveChanges that follows the loops.
               _context.Entry(location_policy).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            }
         }

         // Department links follow the same split-and-queue steps as location links.
         if (payload.assigned_departments.Length > 0)
         {
            var departments = payload.assigned_departments.Split(',');
            foreach (var department_id in departments)
            {
               var department_policy = new Department_Policy();
               department_policy.department_id = Convert.ToInt32(department_id);
               department_policy.policy_id = payload.policy.id;
               department_policy.policy_type = "Time Off";
               _context.Entry(department_policy).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            }
         }
         // Writes all queued location and department links in one call.
         _context.SaveChanges();

         return Ok();
      }

      [HttpPut, Route("UpdatePolicy")]
      public async Task<IActionResult> UpdatePolicy(Time_Off_Policy_DTO payload)
      {
         var permission = _context.ActiveUserPermission(4);
         if (permission == null || !permission.update)
         {
            return Forbid();
         }
         // Update marks every property of the incoming policy as modified, so fields missing from
         // the payload overwrite stored values with their defaults.
         _context.Time_Off_Policies.Update(payload.policy);
         _context.SaveChanges();

         //Remove location policies
         var location_policies = _context.Location_Policies.Where(l => l.policy_type == "Time Off" && l.policy_id == payload.policy.id).ToList();
         // Existing links for this policy are flagged is_deleted rather than removed, so their
         // rows stay in the table.
         foreach (var policy in location_policies)
         {
            policy.is_deleted = true;
            _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
         }
         //Add new ones
         if (payload.assigned_locations.Length > 0)
         {
            // New links are added even when they match a flagged one, so old and new rows for the
            // same location coexist and differ only by is_deleted.
            var locations = payload.assigned_locations.Split(',');
            foreach (var location_id in locations)
            {
               var location_policy = new Location_Policy();
               location_policy.location_id = Convert.ToInt32(location_id);
               location_policy.policy_id = payload.policy.id;
               location_policy.policy_type = "Time Off";
               _context.Entry(location_policy).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            }
         }

         //Remove department policies
         var department_policies = _context.Department_Policies.Where(l => l.policy_type == "Time Off" && l.policy_id == payload.policy.id).ToList();
         // Department links get the same flag-then-re-add treatment as location links.
         foreach (var policy in department_policies)
         {
            policy.is_deleted = true;
            _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
         }
         //Add new ones
         if (payload.assigned_departments.Length > 0)
         {
            var departments = payload.assigned_departments.Split(',');
            foreach (var department_id in departments)
            {
               var department_policy = new Department_Policy();
               department_policy.department_id = Convert.ToInt32(department_id);
               department_policy.policy_id = payload.policy.id;
               department_policy.policy_type = "Time Off";
               _context.Entry(department_policy).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            }
         }

         // One SaveChanges commits the flags and the new links together, after the policy update
         // was already saved on its own.
         _context.SaveChanges();

         return Ok();
      }

      [HttpDelete, Route("DeletePolicy")]
      public async Task<IActionResult> DeletePolicy(int id)
      {
         var permission = _context.ActiveUserPermission(4);
         if (permission == null || !permission.update)
         {
            return Forbid();
         }
         // Find looks the policy up by primary key. An unknown id skips the write and still
         // returns Ok.
         var policy = _context.Time_Off_Policies.Find(id);
         if (policy != null)
         {
            // The policy is only flagged as deleted. Its location and department links are left
            // unchanged.
            policy.is_deleted = true;
            _context.Entry(policy).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            _context.SaveChanges();
         }

         return Ok();
      }
   }
}
