/*
 * Reads and updates per-user monitoring settings for the signed-in caller's company. Reads run a
 * stored procedure through ISP_Call, with Dapper parameters built from the optional filters and
 * the caller's id and company key. Updates run through the EF Core context. Each submitted row is
 * matched to a user in the caller's company and checked with the User_In_Scope SQL function. An
 * audit row with the before and after values is then added, the user is overwritten, and
 * everything is saved in one call after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Drawing.Imaging;
using Dapper;
using WebApi.Models.ViewModels;
using WebApi.DataAccess.StoredProcedure;
using Microsoft.AspNetCore.Authorization;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels.CompanyModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Areas
{
    /// <summary>
    /// Every action needs an authenticated caller, and routes resolve under
    /// api/v1/MonitoringSettings.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class MonitoringSettingsController : ControllerBase
    {
        /// <summary>
        /// Used only by UpdateUsers, for the user lookup, the scope check, the audit insert and the
        /// final save.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// The caller's UserId and company_key scope both the read parameters and the update
        /// lookup.
        /// </summary>
        private readonly ActiveUser _activeUser;
        private readonly ISP_Call _sp_Call;

        public MonitoringSettingsController(ApplicationDbContext context, ActiveUser activeUser, ISP_Call sp_Call) {

          
            _activeUser = activeUser;
            _context = context;
            this._sp_Call = sp_Call;

        }

        /// <summary>
        /// The four filters are passed through unchanged, so an omitted filter reaches the
        /// procedure as a null parameter and the procedure does the filtering.
        /// </summary>
        [HttpGet("GetUserMonitoringSettings")]
        public async System.Threading.Tasks.Task<IActionResult> GetUsers(string _location = null, string _departments = null, string _users = null, string _user_status = null)
        {
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("userId", _users);
                parameters.Add("AciveUserId", _activeUser.UserId);
                parameters.Add("departmentIds", _departments);
                parameters.Add("locationIds", _location);
                parameters.Add("userStatus", _user_status);
                parameters.Add("tenantId", _activeUser.company_key);

                // These paging values are fixed whatever the caller sends.
                parameters.Add("pageNo", 0);
                parameters.Add("pageSize", 1);

                var output = _sp_Call.ReturnList<User_Montoring_Settings>(SPName.GetMonitoringSettingUsers, parameters).ToList();
                if (output == null)
                {
                    return NotFound();
                }
                return Ok(output);
            }
            catch (Exception ex)
            {
                // Any failure, including an error raised by the procedure, comes back as a 400
                // with the full exception text.
                return BadRequest(ex.ToString());
            }
        }

        /// <summary>
        /// The batch is all or nothing: nothing is written until SaveChangesAsync after the loop,
        /// so an early return leaves every earlier change unsaved.
        /// </summary>
        [HttpPut("UpdateUserMonitoringSettings")]
        public async System.Threading.Tasks.Task<IActionResult> UpdateUsers([FromBody] List<User_Montoring_Settings> model)
        {
            // An empty batch returns 200 before the permission check and does no database work.
            if (model.Count == 0)
            {
                return Ok();

            }

            // Permission entry 2 must exist and allow update, or the whole batch is rejected
            // before any user row is read.
            var permission = _context.ActiveUserPermission(2);
            if (permission == null || !permission.update)
            {
                return BadRequest("You don't have permission to update");
            }

            try
            {

                
                    foreach (var updatedData in model)
                    {
                        // The company_key filter keeps the lookup inside the caller's tenant, so a
                        // user_id from another company yields null and ends the request.
                        var updatedModel = _context.Users.Where(u => u.user_id == updatedData.user_id && u.company_key == _activeUser.company_key).FirstOrDefault();
                        // The interpolated values are sent as SQL parameters. EF Core reads a
                        // scalar query from a column named Value, which is why the alias is
                        // needed.
                        if (updatedModel != null && _context.Database.SqlQuery<bool>($"SELECT User_In_Scope({_activeUser.UserId}, 2, {updatedModel.user_id}) AS Value").First())
                        {

                            //Keep Logger
                            Log_User_Monitoring_Settings_Update LogObj = new Log_User_Monitoring_Settings_Update();
                            // The audit row must be filled before the assignments below, while
                            // updatedModel still holds the stored values used for the old_ fields.
                            // user_name and notes come from the request body, and notes goes only
                            // to the log.
                            LogObj.user_id = updatedData.user_id;
                            LogObj.user_name = updatedData.user_name;
                            LogObj.date = DateTime.Now;
                            LogObj.old_screen_shot_active = updatedModel.screen_shot_active;
                            LogObj.old_screen_shot_interval = updatedModel.screen_shot_interval;
                            LogObj.old_mouse_kb_idle_active = updatedModel.mouse_kb_idle_active;
                            LogObj.old_mouse_kb_idle_interval = updatedModel.mouse_kb_idle_interval;
                            LogObj.old_allowed_mac_addresses = updatedModel.allowed_mac_addresses;
                            LogObj.old_allowed_ips = updatedModel.allowed_ips;
                            LogObj.old_is_app_mandatory = updatedModel.is_app_mandatory;

                            LogObj.new_screen_shot_active = updatedData.screen_shot_active;
                            LogObj.new_screen_shot_interval = updatedData.screen_shot_interval;
                            LogObj.new_mouse_kb_idle_active = updatedData.mouse_kb_idle_active;
                            LogObj.new_mouse_kb_idle_interval = updatedData.mouse_kb_idle_interval;
                            LogObj.new_allowed_mac_addresses = updatedData.allowed_mac_addresses;
                            LogObj.new_allowed_ips = updatedData.allowed_ips;
                            LogObj.new_is_app_mandatory = updatedData.is_app_mandatory;
                            LogObj.notes = updatedData.notes;

                            //add Log
                            
                            this._context.Log_User_Monitoring_Settings_Update.Add(LogObj);
                            this._context.Entry(LogObj).State = EntityState.Added;

                    }
                    else
                    {
                        // One missing or out-of-scope user rejects the whole batch, and rows
                        // tracked in earlier iterations are never saved.
                        return BadRequest();
                    }

                    updatedModel.screen_shot_active = updatedData.screen_shot_active;
                    updatedModel.screen_shot_interval = updatedData.screen_shot_interval;
                    updatedModel.mouse_kb_idle_active = updatedData.mouse_kb_idle_active;
                    updatedModel.mouse_kb_idle_interval = updatedData.mouse_kb_idle_interval;
                    updatedModel.allowed_mac_addresses = updatedData.allowed_mac_addresses;
                    updatedModel.allowed_ips = updatedData.allowed_ips;
                    updatedModel.is_app_mandatory = updatedData.is_app_mandatory;
                    // Setting the state to Modified makes the save write every mapped column of
                    // the row, not only the seven assigned here.
                    this._context.Entry(updatedModel).State = EntityState.Modified;
                    }
                   
            
                await _context.SaveChangesAsync();


            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }

            return Ok("CHANGES UPDATED SUCCESSFULLY");
        }
        
    }
}
