/*
 * Serves the signed-in user's time-tracking endpoints under api/v1/TaskManagement. These cover
 * project and task lookups, listings, create, rename, pin, archive and soft delete, plus the
 * task-bar summary and starting or stopping timed work. Single-row reads and writes go straight
 * through the Entity Framework context. Paged listings, the summary and the limit check are handed
 * to the task management repository, and start/stop runs a stored procedure with Dapper
 * parameters. Queries are scoped by the injected ActiveUser, by user id for tasks and by company
 * key for most project lookups. Project changes first read the caller's role row for permission 18
 * and test its create, update or delete flag.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using task = System.Threading.Tasks.Task;

namespace WebApi.Areas
{
    /// <summary>
    /// Authorize applies to every action, so each request must be authenticated. Failures are
    /// mostly reported as JSON bodies with a message or status field under HTTP status 200; only
    /// CreateTask answers a project that is not found with 404 as well.
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    [Authorize]
    public class TaskManagementController : ControllerBase
    {

        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Supplies the caller's UserId and company_key; tasks store user_id as text, so every task
        /// query compares against UserId.ToString().
        /// </summary>
        private ActiveUser _activeUser;
        private readonly ISP_Call _spCall;
        private ITaskManagementRepository _taskManagementRepository;

        public TaskManagementController(ApplicationDbContext context, ActiveUser activeUser, ISP_Call spCall, ITaskManagementRepository taskManagementRepository)
        {
            _context = context;
            _activeUser = activeUser;
            _spCall = spCall;
            _taskManagementRepository = taskManagementRepository;
        }


        [HttpGet("Projects")]
        public async Task<IActionResult> GetUserProjects()
        {
            // Joins the caller's non-deleted tasks to projects on a composite key: the task's text
            // project_id against the project id as text, plus the constants "active" and false
            // against the project's status and is_deleted. Only live projects of the caller's
            // company in which the user has tasks survive.
            var projects = (from t in _context.Tasks.Where(s => s.user_id == _activeUser.UserId.ToString() && s.is_deleted == false)
                            join p in _context.Projects
                                on new { project_id = t.project_id, status = "active", is_deleted = false }
                                equals new { project_id = p.project_id.ToString(), status = p.project_status, is_deleted = p.is_deleted }
                            where p.company_id == _activeUser.company_key
                            select new
                            {
                                // Each task-project pair is reduced to id and name, so the
                                // Distinct collapses a project reached through several tasks.
                                tasks = t,
                                projects = p
                            }).Select(s => new
                            {
                                id = s.projects.project_id,
                                name = s.projects.project_title
                            }).Distinct().ToList();

            // Sorting by title happens in memory, after ToList has run the query.
            return new JsonResult(projects.OrderBy(s => s.name));
        }

        [HttpGet("AllProjects")]
        public async Task<IActionResult> GetAllProjects()
        {
            // Unlike Projects, this lists every active, non-deleted project of the caller's
            // company, whether or not the user has tasks in it, ordered by title in the query.
            var projects = _context.Projects.Where(s => s.company_id == _activeUser.company_key)
           .Where(s => s.project_status == "active" && s.is_deleted == false).Where(s => s.is_deleted == false)
                    .Select(s => new { id = s.project_id, name = s.project_title }).Distinct().OrderBy(p => p.name).ToList();
            return new JsonResult(projects);
        }

        [HttpGet("ProjectListing")]
        public async Task<IActionResult> ProjectListing(int pageNo = 1, int pageSize = 10, string searchQuery = null, bool? viewArchived = false)
        {
            var projects = _taskManagementRepository.GetProjectListing(pageNo, pageSize, searchQuery, viewArchived);
            return new JsonResult(projects);
        }

        [HttpPost("ArchiveProject")]
        public async Task<IActionResult> ArchiveProject(int projectId = 0)
        {
            // Reads the caller's role row for permission 18 by joining Users to Role_Permissions
            // on role id plus that fixed permission id; FirstOrDefault gives null when the role
            // has no such row.
            var UserRole = _context.Users.Join(_context.Role_Permissions, u => new { role_id = u.role_id, permission_id = 18 }, r => new { role_id = r.role_id, permission_id = r.permission_id }, (u, r) => new { u, r })
                                                .Where(s => s.u.user_id == _activeUser.UserId)
                                                .Select(s => new
                                                {
                                                    create = s.r.create,
                                                    read = s.r.read,
                                                    update = s.r.update,
                                                    delete = s.r.delete
                                                }).FirstOrDefault();
            // A missing row or a false delete flag returns the same 404 body as a missing project,
            // so a caller cannot tell a refusal from an absent project.
            if (UserRole == null || UserRole.delete == false) return new JsonResult(new { status = 404, message = "Project Not Found" });

            var project = _context.Projects.FirstOrDefault(e => e.project_id == projectId && e.company_id == _activeUser.company_key);
            if (project != null)
            {
                // This is a toggle, not a one-way change: "active" becomes "inactive" and any
                // other status becomes "active", so a second call restores the project.
                project.project_status = project.project_status == "active" ? "inactive" : "active";
                // Marking the entity Modified makes SaveChanges write every mapped column of the
                // row, not only project_status.
                _context.Entry(project).State = EntityState.Modified;
                _context.SaveChanges();
                return new JsonResult(new { status = 200, message = "Project Archived Successfully" });
            }
            else
                return new JsonResult(new { status = 404, message = "Project Not Found" });
        }

        [HttpDelete("DeleteProject")]
        public async Task<IActionResult> DeleteProject(int projectId = 0)
        {
            // Uses the same permission lookup as ArchiveProject; deletion is also gated on the
            // delete flag.
            var UserRole = _context.Users.Join(_context.Role_Permissions, u => new { role_id = u.role_id, permission_id = 18 }, r => new { role_id = r.role_id, permission_id = r.permission_id }, (u, r) => new { u, r })
                                                .Where(s => s.u.user_id == _activeUser.UserId)
                                                .Select(s => new
                                                {
                                                    create = s.r.create,
                                                    read = s.r.read,
                                                    update = s.r.update,
                                                    delete = s.r.delete
                                                }).FirstOrDefault();
            if (UserRole == null || UserRole.delete == false) return new JsonResult(new { status = 404, message = "Project Not Found" });

            var project = _context.Projects.FirstOrDefault(e => e.project_id == projectId && e.company_id == _activeUser.company_key);
            if (project != null)
            {
                // This is a soft delete: the row stays, and the is_deleted filters in Projects and
                // AllProjects hide it from then on.
                project.is_deleted = true;
                _context.Entry(project).State = EntityState.Modified;
                _context.SaveChanges();
                return new JsonResult(new { status = 200, message = "Project Deleted Successfully" });
            }
            else
                return new JsonResult(new { status = 404, message = "Project Not Found" });
        }

        [HttpGet("Tasks")]
        public async Task<IActionResult> GetTasks(int pageNo = 1, int pageSize = 10, string searchQuery = null, int? projectId = -1, bool? viewArchived = false)
        {
            // Identical to TasksListing except for the final repository flag, false here;
            // projectId defaults to -1.
            var tasks = _taskManagementRepository.GetUserTasks(pageNo, pageSize, searchQuery, projectId, viewArchived, false);
            return new JsonResult(tasks);
        }

        [HttpGet("TasksListing")]
        public async Task<IActionResult> GetTasksListing(int pageNo = 1, int pageSize = 10, string searchQuery = null, int? projectId = -1, bool? viewArchived = false)
        {
            var tasks = _taskManagementRepository.GetUserTasks(pageNo, pageSize, searchQuery, projectId, viewArchived, true);
            return new JsonResult(tasks);
        }

        [HttpGet("Summary")]
        public async Task<IActionResult> TaskBarSummary()
        {
            // Any exception anywhere in the summary path is swallowed and answered with Ok(null)
            // instead of an error status.
            try
            {
                string appData = "";

                try
                {
                    // A missing app_data key yields an empty string. Any non-empty value, even
                    // "0", switches the repository flag to true.
                    appData = Request.Query["app_data"].ToString();
                }
                catch (Exception) { }

                var res = _taskManagementRepository.GetTaskBarSummary(appData != "");

                if (res == null) return new JsonResult(new { });

                int user_id = _activeUser.UserId, total_worked_time = 0, total_break_time = 0;

                total_break_time = res.total_break_time < 60 ? 0 : res.total_break_time / 60;
                total_worked_time = res.total_worked_time < 60 ? 0 : res.total_worked_time / 60;


                // This branch is a break in progress: break_bit is set and checkin_end is still 0.
                // The reply adds the running active_task_time into break_time_in_sec, labels the
                // task's project_id "Break", and sends today's date with a fixed hour 23, minute
                // 0.
                if (res.break_bit == true && res.checkin_end == 0)
                {
                    return Ok(new
                    {
                        basic = new { user_id = user_id, checkin_id = res.checkin_id, checkin_start = res.checkin_start, date_start = DateTime.Now.Date.ToString(), hour = 23, min = 0, total_work_time = total_worked_time, break_time_in_sec = (total_break_time + res.active_task_time) },
                        reminder = new { reminder_time_in_sec = 0, reminder_interval = 0 },
                        task = new { task_id = 0, task_name = "", task_time_in_sec = res.active_task_time, project_id = "Break" }
                    });
                }
                else if (res.break_bit == true && res.checkin_end != 0)
                {
                    // This branch is a break flag with the check-in already ended. It reports a
                    // "Not Working" task with project "Inactive", zero task time and the stored
                    // date_start.
                    return Ok(new
                    {
                        basic = new { user_id = user_id, checkin_id = res.checkin_id, checkin_start = res.checkin_start, date_start = res.date_start, hour = 23, min = 0, total_work_time = total_worked_time, break_time_in_sec = total_break_time },
                        reminder = new { reminder_time_in_sec = 0, reminder_interval = 0 },
                        task = new { task_id = 0, task_name = "Not Working", task_time_in_sec = 0, project_id = "Inactive" }
                    });
                }



                // Both values stay 0 when no work is running or no reminder is pending.
                double task_worked_time = 0.0, reminder_time_diff_in_sec = 0.0;

                string task_status = "Inactive";

                // An open check-in (checkin_end 0) marks the task Active and counts its running
                // time. Otherwise the task is Inactive and adds nothing to total_work_time.
                if (res.checkin_end == 0)
                {
                    task_status = "Active";
                    task_worked_time = res.active_task_time;
                }

                // The reminder falls due reminder_interval minutes after reminder_time_start, and
                // only a due time still ahead of current_server_time produces a countdown.
                if (res.reminder_time_start != null)
                {
                    DateTime reminder_time_start = Convert.ToDateTime(res.reminder_time_start);
                    int reminder_interval = Convert.ToInt32(res.reminder_interval);
                    if (res.current_server_time < reminder_time_start.AddMinutes(reminder_interval))
                    {
                        DateTime reminder_time = reminder_time_start.AddMinutes(reminder_interval);
                        reminder_time_diff_in_sec = (reminder_time - DateTime.Now).TotalSeconds;
                    }

                }

                // total_work_time is the divided stored total plus the running task time when
                // active. Null task and project fields are sent as the literal string "null".
                return Ok(new
                {
                    basic = new { user_id = user_id, checkin_id = res.checkin_id, date_start = res.date_start, checkin_start = res.checkin_start, total_work_time = (total_worked_time + task_worked_time), break_time_in_sec = total_break_time, total_checkins = res.total_checkins },
                    reminder = new { reminder_time_in_sec = reminder_time_diff_in_sec, reminder_interval = res.reminder_interval },
                    task = new { task_id = res.task_id, task_name = res.task_name == null ? "null" : res.task_name, task_time_in_sec = task_worked_time, project_id = res.project_id == null ? "null" : Convert.ToString(res.project_id), project_name = res.project_name == null ? "null" : res.project_name, status = task_status }
                });

            }
            catch (Exception e) { return Ok(null); }
        }


        [HttpPost("StartStopUserTask")]
        public async Task<IActionResult> StartStopUserTask(string checkin_type, int task_id, int is_break)
        {
            try
            {
                // Only checkin_type is validated; task_id and is_break go to the procedure as
                // given. User and tenant always come from _activeUser, never from the request.
                if (string.IsNullOrEmpty(checkin_type))
                    return new JsonResult(new { message = "Please define checkin type" });

                var parameter = new DynamicParameters();
                parameter.Add("userId", _activeUser.UserId);
                parameter.Add("tenantId", _activeUser.company_key);
                parameter.Add("checkinType", checkin_type);
                parameter.Add("taskId", task_id);
                parameter.Add("isBreak", is_break);
                // The stored procedure performs the start or stop itself, and nothing is read
                // back. Success is an empty 200, and any exception becomes a message body.
                _spCall.ExecuteWithoutReturn(SPName.StartStopUserTask, parameter);
            }
            catch (Exception) { return new JsonResult(new { message = "Some error occured" }); }
            return Ok();
        }



        [HttpGet("CheckLimitAndSchedule")]
        public async Task<IActionResult> CheckLimitAndSchedule()
        {
            try
            {
                // The repository result is returned as JSON; on any exception the caller gets an
                // empty 200 instead.
                var response = _taskManagementRepository.GetLimitAndSchedule();
                return new JsonResult(response);
            }
            catch (Exception) { return Ok(); }
        }


        [HttpPost("PinUnpinTask")]
        public async Task<IActionResult> PinUnpinTask(int taskId)
        {

            try
            {
                // Only the caller's tasks with status "1" can be pinned; a task that ArchiveTask
                // has set to "0" is not found here.
                var task = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString()).Where(e => e.task_id == taskId)
                .Where(e => e.status == "1").FirstOrDefault();

                // An unknown, foreign or archived task is skipped silently and still answered with
                // Ok.
                if (task != null)
                {
                    task.is_pinned = task.is_pinned == true ? false : true;
                    _context.Entry(task).State = EntityState.Modified;
                    _context.SaveChanges();
                }
            }
            catch (Exception taskException) { return new JsonResult(new { message = "Some error occured" }); }

            return Ok();
        }

        [HttpPost("CreateTask")]
        public async Task<IActionResult> CreateTask(int projectId, string name)
        {
            try
            {
                // A null name throws here, and the catch turns it into the generic error message.
                if (projectId > 0 && name.Length > 3)
                {
                    // The project must be an active one of the caller's company.
                    if (!_context.Projects.Any(p => p.project_id == projectId && p.company_id == _activeUser.company_key && p.project_status == "active"))
                        return new JsonResult(new { status = 404, message = "Project Not Found" }) { StatusCode = 404 };

                    // The duplicate check ignores case and covers only the caller's non-deleted
                    // tasks in the same project. "Design" and "design" collide, but the same name
                    // in another project does not.
                    var task = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString() && e.is_deleted == false).Where(e => e.project_id == projectId.ToString())
                           .Where(e => e.task_name.ToLower() == name.ToLower()).FirstOrDefault();

                    if (task == null)
                    {
                        // Ids are stored as text, and status "1" is the value PinUnpinTask accepts
                        // and ArchiveTask toggles.
                        ProjectTasks taskObj = new ProjectTasks
                        {
                            user_id = _activeUser.UserId.ToString(),
                            project_id = projectId.ToString(),
                            task_name = name,
                            status = "1",
                            company_id = _activeUser.company_key.ToString()
                        };

                        _context.Entry(taskObj).State = EntityState.Added;
                        _context.SaveChanges();
                    }
                    else
                        return new JsonResult(new { message = "Task Already Exists" });
                }
                else
                    return new JsonResult(new { message = "Project and task name required" });
            }
            catch (Exception tEx) { return new JsonResult(new { message = "Some error occured" }); }

            return Ok();
        }

        [HttpPost("UpdateTask")]
        public async Task<IActionResult> UpdateTask(int taskId, string name)
        {
            try
            {
                // Same four-character rule as CreateTask, and taskId must be positive.
                if (taskId > 0 && name.Length > 3)
                {
                    // Loaded first to learn which project the task belongs to, so the name-clash
                    // check stays within that project.
                    var oldTaskProject = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString() && e.is_deleted == false)
                                                       .Where(e => e.task_id == taskId).FirstOrDefault();

                    // Excludes the task itself, so changing only the letter case of its own name
                    // passes the check.
                    var task = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString() && e.is_deleted == false).Where(e => e.task_id != taskId)
                                                   .Where(e => e.task_name.ToLower() == name.ToLower() && e.project_id == oldTaskProject.project_id).FirstOrDefault();
                    if (task == null)
                    {
                        // Fetched again as the entity to modify; a null result returns Task Not
                        // Found.
                        var taskObj = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString()).Where(e => e.task_id == taskId).FirstOrDefault();
                        if (taskObj == null) return new JsonResult(new { message = "Task Not Found" });

                        taskObj.task_name = name;

                        _context.Entry(taskObj).State = EntityState.Modified;
                        _context.SaveChanges();
                    }
                    else
                        return new JsonResult(new { message = "Task Already Exists" });
                }
                else
                    return new JsonResult(new { message = "Project and task name required" });
            }
            catch (Exception tEx) { return new JsonResult(new { message = "Some error occured" }); }

            return Ok();
        }

        [HttpPost("CreateProject")]
        public async Task<IActionResult> CreateProject(string name)
        {
            try
            {
                // The name must exceed three characters, and the permission check below then
                // requires the role's create flag for permission 18.
                if (name.Length > 3)
                {
                    var UserRole = _context.Users.Join(_context.Role_Permissions, u => new { role_id = u.role_id, permission_id = 18 }, r => new { role_id = r.role_id, permission_id = r.permission_id }, (u, r) => new { u, r })
                                                      .Where(s => s.u.user_id == _activeUser.UserId)
                                                      .Select(s => new
                                                      {
                                                          create = s.r.create,
                                                          read = s.r.read,
                                                          update = s.r.update,
                                                          delete = s.r.delete
                                                      }).FirstOrDefault();
                    if (UserRole == null || UserRole.create == false) return new JsonResult(new { status = 404, message = "You are not allowed to create project" });

                    // Titles are matched ignoring case, and any existing match in the caller's
                    // company rejects the create.
                    var project = _context.Projects.Where(e => e.project_title.ToLower() == name.ToLower() && e.company_id == _activeUser.company_key).FirstOrDefault();

                    if (project == null)
                    {

                        Project projectObj = new Project
                        {
                            project_title = name,
                            project_status = "active",
                            company_id = _activeUser.company_key,
                            is_deleted = false,
                            department_key = "",
                            location_key = "",
                            project_date = DateTime.Now.ToString(),
                            created_by = _activeUser.UserId,
                            project_detail = ""
                        };


                        _context.Entry(projectObj).State = EntityState.Added;
                        _context.SaveChanges();
                    }
                    else
                        return new JsonResult(new { message = "Project Already Exists" });
                }
                else
                    return new JsonResult(new { message = "Project name is required" });
            }
            catch (Exception tEx) { return new JsonResult(new { message = "Some error occured" }); }

            return Ok();
        }

        [HttpPost("UpdateProject")]
        public async Task<IActionResult> UpdateProject(int projectId, string name)
        {
            try
            {
                if (name.Length > 3)
                {
                    // Renaming needs the update flag of the same role permission row.
                    var UserRole = _context.Users.Join(_context.Role_Permissions, u => new { role_id = u.role_id, permission_id = 18 }, r => new { role_id = r.role_id, permission_id = r.permission_id }, (u, r) => new { u, r })
                                                        .Where(s => s.u.user_id == _activeUser.UserId)
                                                        .Select(s => new
                                                        {
                                                            create = s.r.create,
                                                            read = s.r.read,
                                                            update = s.r.update,
                                                            delete = s.r.delete
                                                        }).FirstOrDefault();
                    if (UserRole == null || UserRole.update == false) return new JsonResult(new { status = 404, message = "You are not allowed to update project" });

                    // A clash is another non-deleted project of the caller's company with the same
                    // title, ignoring case; the project being renamed is excluded.
                    var project = _context.Projects.Where(e => e.project_title.ToLower() == name.ToLower() && e.project_id != projectId && e.is_deleted == false && e.company_id == _activeUser.company_key)
                                                         .FirstOrDefault();

                    if (project == null)
                    {

                        // The target must belong to the caller's company; otherwise Project Not
                        // Found is returned.
                        var projectObj = _context.Projects.Where(e => e.project_id == projectId && e.company_id == _activeUser.company_key).FirstOrDefault();
                        if (projectObj == null)
                            return new JsonResult(new { message = "Project Not Found" });

                        projectObj.project_title = name;


                        _context.Entry(projectObj).State = EntityState.Modified;
                        _context.SaveChanges();
                    }
                    else
                        return new JsonResult(new { message = "Project Already Exists" });
                }
                else
                    return new JsonResult(new { message = "Project name is required" });
            }
            catch (Exception tEx) { return new JsonResult(new { message = "Some error occured" }); }
            return Ok();
        }

        [HttpPost("ArchiveTask")]
        public async Task<IActionResult> ArchiveTask(int taskId = 0)
        {
            // No role check applies here; the lookup filters only by the caller's user id and the
            // task id.
            var task = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString()).Where(e => e.task_id == taskId).FirstOrDefault();

            if (task != null)
            {
                // Toggles between "1" and "0": "0" becomes "1" and any other value becomes "0", so
                // the same call archives and restores.
                task.status = task.status == "0" ? "1" : "0";
                _context.Entry(task).State = EntityState.Modified;
                _context.SaveChanges();
                return new JsonResult(new { status = 200, message = "Task Archived Successfully" });
            }
            else
                return new JsonResult(new { status = 404, message = "Task Not Found" });
        }

        [HttpDelete("DeleteTask")]
        public async Task<IActionResult> DeleteTask(int taskId = 0)
        {
            var task = _context.Tasks.Where(e => e.user_id == _activeUser.UserId.ToString()).Where(e => e.task_id == taskId).FirstOrDefault();

            if (task != null)
            {
                // This is a soft delete; the is_deleted filters in Projects, CreateTask and
                // UpdateTask then ignore the task.
                task.is_deleted = true;
                _context.Entry(task).State = EntityState.Modified;
                _context.SaveChanges();
                return new JsonResult(new { status = 200, message = "Task Deleted Successfully" });
            }
            else
                return new JsonResult(new { status = 404, message = "Task Not Found" });
        }
    }
}
