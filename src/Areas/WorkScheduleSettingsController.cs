/*
 * SERVES THE WORK SCHEDULE SETTINGS SCREEN: ONE ACTION READS USER SCHEDULE DATA THROUGH THE
 * REPOSITORY, THE OTHER APPLIES A BATCH OF SCHEDULE EDITS DIRECTLY THROUGH THE DATABASE CONTEXT.
 * THE UPDATE PATH LOOKS UP EACH USER'S SCHEDULE WITHIN THE ACTIVE USER'S COMPANY, RECORDS A LOG
 * ROW HOLDING THE OLD AND NEW VALUES, OVERWRITES THE SCHEDULE, AND WRITES EVERYTHING WITH A SINGLE
 * SAVE AT THE END. THE INJECTED ACTIVEUSER SUPPLIES THE COMPANY KEY THAT SCOPES THAT LOOKUP.
 */
using WebApi.DataAccess.Data.Repository;
using Microsoft.AspNetCore.Mvc;
using WebApi.DataAccess.Data;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.ViewModels;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace WebApi.Areas
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class WorkScheduleSettingsController : ControllerBase
    {
        private ApplicationDbContext _context;
        /// <summary>
        /// HOLDS THE CALLER'S COMPANY_KEY; THE UPDATE ACTION MATCHES SCHEDULES ONLY WITHIN THAT
        /// COMPANY.
        /// </summary>
        private ActiveUser _activeUser;
        private readonly IWorkScheduleRepositry _workScheduleRepository;
        public WorkScheduleSettingsController(ApplicationDbContext context, ActiveUser activeUser, IWorkScheduleRepositry workScheduleRepository)
        {
            _context = context;
            _activeUser = activeUser;
            _workScheduleRepository = workScheduleRepository;
        }

        /// <summary>
        /// SETTINGS > WORK SCHEDULE > GET SCHEDULES DATA
        /// </summary>
        /// <param name="_location"></param>
        /// <param name="_departments"></param>
        /// <param name="_users"></param>
        /// <param name="_user_status"></param>
        [HttpGet("GetUsers")]
        public async Task<IActionResult> GetWorkScheduleSettingsData(string _location = null, string _departments = null, string _users = null, string _user_status = null)
        {
            try
            {
                // THE FOUR FILTERS ARE OPTIONAL STRINGS PASSED THROUGH UNCHANGED, AND THE
                // REPOSITORY DECIDES HOW THEY ARE READ. A NULL RESULT GIVES 400, AND ANY EXCEPTION
                // IS CAUGHT BELOW AND TURNED INTO A 500 WITH A FIXED MESSAGE, SO ITS DETAILS DO
                // NOT REACH THE CALLER.
                var res = _workScheduleRepository.GetUserWorkScheduleData(_location, _departments, _users, _user_status);
                if (res == null)
                {
                    return BadRequest();
                }
                return new JsonResult(res);
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new
                {
                    message = "SOMETHING WENT WRONG"
                });
            }
        }

        /// <summary>
        /// SETTINGS > WORK SCHEDULE > UPDATE SCHEDULE SETTINGS
        /// </summary>
        /// <param name="model">MODEL CONTAINING UPDATED VALUES</param>
        [HttpPut("UpdateUsers")]
        public async Task<IActionResult> UpdateScheduleSettings([FromBody]List<WorkScheduleSettingsDTO> model)
        {
            // AN EMPTY LIST ANSWERS 200 WITH NO BODY AND NEVER TOUCHES THE DATABASE.
            if (model.Count == 0)
            {
                return Ok();
            }
            try
            {
                // UPDATE USER SCHEDULE
                foreach (WorkScheduleSettingsDTO updatedData in model)
                {
                    // INITIAL SCHEDULE VALUE
                    Schedule scheduleData = _context.Schedules.Where(s => s.user_id == updatedData.user_id && s.company_id == _activeUser.company_key).FirstOrDefault();
                    // THE LOOKUP ABOVE TAKES THE FIRST SCHEDULE MATCHING BOTH USER_ID AND THE
                    // ACTIVE COMPANY; A USER FROM ANOTHER COMPANY OR WITHOUT A SCHEDULE YIELDS
                    // NULL AND ENDS THE WHOLE REQUEST.
                    if (scheduleData != null)
                    {
                        // LOG USER SCHEDULE SETTINGS UPDATE
                        Log_User_Schedule_Settings_Update logScheduleSettingsUpdate = new Log_User_Schedule_Settings_Update();
                        logScheduleSettingsUpdate.user_id = updatedData.user_id;
                        logScheduleSettingsUpdate.user_name = updatedData.user_name;
                        // DATE IS THE SERVER'S LOCAL CLOCK TIME.
                        logScheduleSettingsUpdate.date = System.DateTime.Now;
                        // THE OLD VALUES MUST BE COPIED BEFORE THE ASSIGNMENTS BELOW OVERWRITE
                        // SCHEDULEDATA; MOVING THIS BLOCK AFTER THEM WOULD LOG THE NEW VALUES IN
                        // BOTH COLUMNS.
                        logScheduleSettingsUpdate.is_strict_schedule_old = scheduleData.is_strict_schedule;
                        logScheduleSettingsUpdate.schedule_type_old = scheduleData.schedule_type;
                        logScheduleSettingsUpdate.schedule_start_time_old = scheduleData.schedule_start_time;
                        logScheduleSettingsUpdate.schedule_end_time_old = scheduleData.schedule_end_time;
                        logScheduleSettingsUpdate.break_start_time_old = scheduleData.break_start_time;
                        logScheduleSettingsUpdate.break_end_time_old = scheduleData.break_end_time;
                        logScheduleSettingsUpdate.schedule_daily_limit_old = scheduleData.schedule_daily_limit;
                        logScheduleSettingsUpdate.schedule_weekly_limit_old = scheduleData.schedule_weekly_limit;
                        logScheduleSettingsUpdate.schedule_monthly_limit_old = scheduleData.schedule_monthly_limit;
                        logScheduleSettingsUpdate.schedule_min_hrs_old = scheduleData.schedule_min_hrs;
                        logScheduleSettingsUpdate.is_strict_schedule_new = updatedData.is_strict_schedule;
                        logScheduleSettingsUpdate.schedule_type_new = updatedData.schedule_type;
                        logScheduleSettingsUpdate.schedule_start_time_new = updatedData.schedule_start_time;
                        logScheduleSettingsUpdate.schedule_end_time_new = updatedData.schedule_end_time;
                        logScheduleSettingsUpdate.break_start_time_new = updatedData.break_start_time;
                        logScheduleSettingsUpdate.break_end_time_new = updatedData.break_end_time;
                        logScheduleSettingsUpdate.schedule_daily_limit_new = updatedData.schedule_daily_limit;
                        logScheduleSettingsUpdate.schedule_weekly_limit_new = updatedData.schedule_weekly_limit;
                        logScheduleSettingsUpdate.schedule_monthly_limit_new = updatedData.schedule_monthly_limit;
                        logScheduleSettingsUpdate.schedule_min_hrs_new = updatedData.schedule_min_hrs;
                        logScheduleSettingsUpdate.notes = updatedData.notes;
                        // THE LOG ROW IS ONLY TRACKED HERE; IT IS INSERTED TOGETHER WITH THE
                        // SCHEDULE CHANGES BY THE SINGLE SAVE AFTER THE LOOP.
                        _context.Log_User_Schedule_Settings_Update.Add(logScheduleSettingsUpdate);
                        _context.Entry(logScheduleSettingsUpdate).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                    }
                    else
                    {
                        // RETURNING HERE SKIPS THE SAVE, SO LOGS AND EDITS TRACKED FOR EARLIER
                        // ITEMS ARE NOT WRITTEN BY THIS CALL. FOR EXAMPLE, WITH THREE ITEMS WHERE
                        // THE SECOND USER HAS NO SCHEDULE, THE FIRST ITEM'S CHANGE IS DROPPED TOO
                        // AND THE THIRD IS NEVER READ.
                        return BadRequest();
                    }
                    // UPDATED SCHEDULE
                    scheduleData.is_strict_schedule = updatedData.is_strict_schedule;
                    scheduleData.schedule_type = updatedData.schedule_type;
                    scheduleData.schedule_start_time = updatedData.schedule_start_time;
                    scheduleData.schedule_end_time = updatedData.schedule_end_time;
                    scheduleData.break_start_time = updatedData.break_start_time;
                    scheduleData.break_end_time = updatedData.break_end_time;
                    scheduleData.schedule_daily_limit = updatedData.schedule_daily_limit;
                    scheduleData.schedule_weekly_limit = updatedData.schedule_weekly_limit;
                    scheduleData.schedule_monthly_limit = updatedData.schedule_monthly_limit;
                    scheduleData.schedule_min_hrs = updatedData.schedule_min_hrs;
                    // NOTES IS STORED ONLY IN THE LOG ROW; THE SCHEDULE TAKES JUST THE TEN FIELDS
                    // ASSIGNED ABOVE.
                    _context.Schedules.Update(scheduleData);
                    _context.Entry(scheduleData).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                }
                // ONE SAVECHANGESASYNC CALL WRITES ALL LOG INSERTS AND SCHEDULE UPDATES OF THE
                // BATCH TOGETHER.
                await _context.SaveChangesAsync();
                return Ok("CHANGES UPDATED SUCCESSFULLY");
            }
            catch (System.Exception ex)
            {
                // A FAILURE DURING LOOKUP OR SAVE ANSWERS 400 WITH A FIXED MESSAGE; THE EXCEPTION
                // IS NOT RETURNED.
                return BadRequest("SOMETHING WENT WRONG");
            }
        }
    }
}
