/*
 * Builds read-only views of time tracking for the signed-in user: paged project and task listings,
 * a summary of the latest check-in day, and worked minutes measured against daily, weekly and
 * monthly limits. Listings and sums are filtered by the injected ActiveUser, by its company key or
 * its user id, so that object must be filled before any method runs. Tasks link to projects by
 * comparing a task's text project_id with the project's id turned into a string. Limits come from
 * the work-schedule repository, and everything else is read straight from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class TaskManagementRepository : ITaskManagementRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;
        private readonly IWorkScheduleRepositry _workScheduleRepository;

        public TaskManagementRepository(ApplicationDbContext db, ActiveUser activeUser, IWorkScheduleRepositry workScheduleRepository)
        {
            _db = db;
            _activeUser = activeUser;
            _workScheduleRepository = workScheduleRepository;
        }

        /// <summary>
        /// Lists projects of the caller's company. When viewArchived is true it lists every status
        /// other than "active"; when it is false or null it lists only active ones. Pages are
        /// 1-based and a pageNo below 1 acts as 1, so pageNo 3 with pageSize 20 skips 40 rows. The
        /// left join keeps projects whose creator matches no user, and those get a null
        /// created_by_name.
        /// </summary>
        public object GetProjectListing(int pageNo, int pageSize, string searchQuery, bool? viewArchived)
        {
            var query = _db.Projects.Where(p => p.company_id == _activeUser.company_key)
                .Where(p => viewArchived == true ? p.project_status != "active" : p.project_status == "active");
            if (!string.IsNullOrEmpty(searchQuery))
                query = query.Where(p => p.project_title.Contains(searchQuery));

            var page = (from p in query
                        join u in _db.Users on p.created_by equals u.user_id into creators
                        from u in creators.DefaultIfEmpty()
                        orderby p.project_title
                        select new { p.project_id, p.project_title, p.project_detail, p.project_status, p.project_date, p.created_by, created_by_name = u.user_name })
                       .Skip(Math.Max(pageNo - 1, 0) * pageSize).Take(pageSize).ToList();
            // Task counts are fetched only for the projects on this page, and projects with no
            // tasks get 0. total_records below counts the whole filtered query, not the page.
            var ids = page.Select(p => p.project_id.ToString()).ToList();
            var taskCounts = _db.Tasks.Where(t => ids.Contains(t.project_id)).GroupBy(t => t.project_id)
                .Select(g => new { g.Key, count = g.Count() }).ToDictionary(g => g.Key, g => g.count);

            return new
            {
                total_records = query.Count(),
                data = page.Select(p => new { p.project_id, p.project_title, p.project_detail, p.project_status, p.project_date, p.created_by, p.created_by_name, total_tasks = taskCounts.GetValueOrDefault(p.project_id.ToString()) })
            };
        }

        /// <summary>
        /// Lists the caller's tasks with status "1", or with status "0" when viewArchived is true.
        /// When listing is false, tasks of non-active projects are dropped and a bare list comes
        /// back, pinned tasks first and then by name. When listing is true, every project status is
        /// kept, and the rows are sorted by project and task and wrapped with a total and worked
        /// time.
        /// </summary>
        public object GetUserTasks(int pageNo, int pageSize, string searchQuery, int? projectId, bool? viewArchived, bool listing)
        {
            string userId = _activeUser.UserId.ToString(), status = viewArchived == true ? "0" : "1";
            var query = from t in _db.Tasks.Where(t => t.user_id == userId && t.status == status)
                        join p in _db.Projects on t.project_id equals p.project_id.ToString()
                        where listing || p.project_status == "active"
                        select new { t.task_id, t.task_name, project_id = p.project_id, project_name = p.project_title, t.status, t.is_pinned };
            // A null or non-positive projectId applies no project filter.
            if (projectId > 0)
                query = query.Where(t => t.project_id == projectId);
            if (!string.IsNullOrEmpty(searchQuery))
                query = query.Where(t => t.task_name.Contains(searchQuery) || t.project_name.Contains(searchQuery));
            int skip = Math.Max(pageNo - 1, 0) * pageSize;

            if (!listing)
                return query.OrderByDescending(t => t.is_pinned).ThenBy(t => t.task_name).Skip(skip).Take(pageSize).ToList();

            var page = query.OrderBy(t => t.project_name).ThenBy(t => t.task_name).Skip(skip).Take(pageSize).ToList();
            var ids = page.Select(t => t.task_id).ToList();
            // Only finished work check-ins count, since checkin_end 0 marks one still running.
            // Each adds end minus start seconds, and tasks with none get 0.
            var worked = _db.Checkins.Where(c => c.user_id == _activeUser.UserId && c.is_break == 0 && c.checkin_end != 0 && ids.Contains(c.task_id))
                .GroupBy(c => c.task_id).Select(g => new { g.Key, seconds = g.Sum(c => c.checkin_end - c.checkin_start) })
                .ToDictionary(g => g.Key, g => g.seconds);
            return new
            {
                total_records = query.Count(),
                data = page.Select(t => new { t.task_id, t.task_name, t.project_id, t.project_name, t.status, t.is_pinned, worked_time_in_sec = worked.GetValueOrDefault(t.task_id) })
            };
        }

        /// <summary>
        /// Summarises the caller's most recent check-in and the day it started on. When appData is
        /// false, only check-ins dated from today (UTC) are searched, so it returns null when there
        /// are none today. When appData is true, the latest one ever is used. Ties on checkin_start
        /// go to the higher checkin_id.
        /// </summary>
        public dynamic GetTaskBarSummary(bool appData)
        {
            DateTime today = DateTime.UtcNow.Date;
            var checkins = _db.Checkins.Where(c => c.user_id == _activeUser.UserId);
            var last = checkins.Where(c => appData || c.date_start >= today)
                .OrderByDescending(c => c.checkin_start).ThenByDescending(c => c.checkin_id).FirstOrDefault();
            if (last == null) return null;

            DateTime day = last.date_start.Date;
            // The day's work and break sums cover closed check-ins only. A running check-in shows
            // up in active_task_time instead: one started 600 seconds ago gives 600.
            var rows = checkins.Where(c => c.date_start >= day && c.date_start < day.AddDays(1) && c.checkin_end != 0)
                .Select(c => new { c.is_break, seconds = c.checkin_end - c.checkin_start }).ToList();
            // A task or project id of 0 matches nothing, so its name comes back null.
            var task = _db.Tasks.FirstOrDefault(t => t.task_id == last.task_id && last.task_id != 0);
            var project = _db.Projects.FirstOrDefault(p => p.project_id == last.project_id && last.project_id != 0);
            var user = _db.Users.Where(u => u.user_id == _activeUser.UserId).Select(u => new { u.mouse_kb_idle_active, u.mouse_kb_idle_interval }).FirstOrDefault();
            bool running = last.checkin_end == 0;

            // The idle reminder starts from the running check-in's start only when idle tracking
            // is on with a positive interval. current_server_time is server local time, while the
            // other times are UTC.
            return new TaskBarSummary
            {
                checkin_id = last.checkin_id,
                checkin_start = last.checkin_start,
                checkin_end = last.checkin_end,
                date_start = last.date_start,
                break_bit = last.is_break != 0,
                total_worked_time = (int)rows.Where(r => r.is_break == 0).Sum(r => r.seconds),
                total_break_time = (int)rows.Where(r => r.is_break != 0).Sum(r => r.seconds),
                active_task_time = running ? Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last.checkin_start, 0) : 0,
                total_checkins = checkins.Count(c => c.date_start >= day && c.date_start < day.AddDays(1)),
                task_id = last.task_id,
                task_name = task?.task_name,
                project_id = project?.project_id,
                project_name = project?.project_title,
                reminder_time_start = running && user?.mouse_kb_idle_active == true && user.mouse_kb_idle_interval > 0 ? DateTimeOffset.FromUnixTimeSeconds(last.checkin_start).UtcDateTime : null,
                reminder_interval = user?.mouse_kb_idle_active == true ? user.mouse_kb_idle_interval : 0,
                current_server_time = DateTime.Now
            };
        }

        /// <summary>
        /// Reports worked minutes for today, this week and this month next to the user's limits.
        /// Weeks start on Sunday. The earlier of week start and month start bounds a single
        /// attendance query: on a Wednesday the 2nd, the week starts three days earlier, in the
        /// previous month.
        /// </summary>
        public object GetLimitAndSchedule()
        {
            int userId = _activeUser.UserId;
            DateTime now = DateTime.UtcNow, today = now.Date;
            DateTime weekStart = today.AddDays(-(int)today.DayOfWeek), monthStart = new DateTime(today.Year, today.Month, 1);
            DateTime from = weekStart < monthStart ? weekStart : monthStart;
            // Takes the user's schedule with the highest schedule_id.
            var schedule = _db.Schedules.Where(s => s.user_id == userId).OrderByDescending(s => s.schedule_id).FirstOrDefault();

            long unixNow = new DateTimeOffset(now).ToUnixTimeSeconds();
            // Today's minutes come from raw check-ins, with an open one counted up to now, because
            // attendance rows are read only for earlier days. Today's figure is then added to both
            // the week and month totals. For example, 90 closed minutes plus an open check-in
            // begun 30 minutes ago gives 120.
            var todayRows = _db.Checkins.Where(c => c.user_id == userId && c.is_break == 0 && c.date_start >= today)
                .Select(c => new { c.checkin_start, c.checkin_end }).ToList();
            int todayMin = (int)(todayRows.Sum(c => (c.checkin_end == 0 ? Math.Max(unixNow - c.checkin_start, 0) : c.checkin_end - c.checkin_start)) / 60);
            var days = _db.Attendance.Where(a => a.user_id == userId && a.date >= from && a.date < today)
                .Select(a => new { a.date, a.total_worked_min }).ToList();
            int weekMin = days.Where(a => a.date >= weekStart).Sum(a => a.total_worked_min) + todayMin;
            int monthMin = days.Where(a => a.date >= monthStart).Sum(a => a.total_worked_min) + todayMin;

            var limits = _workScheduleRepository.GetUserLimits(userId, today);
            // Limits are in hours and are compared against minutes times 60. A limit of 0 or less
            // never reports as reached.
            double daily = limits.daily, weekly = limits.weekly, monthly = limits.monthly;
            // The current UTC time of day must fall inside the inclusive start–end window. When
            // either time fails to parse, the user counts as within hours.
            bool inHours = !TimeSpan.TryParse(schedule?.schedule_start_time, out TimeSpan start) || !TimeSpan.TryParse(schedule?.schedule_end_time, out TimeSpan end)
                || (now.TimeOfDay >= start && now.TimeOfDay <= end);
            return new
            {
                daily_limit = daily,
                weekly_limit = weekly,
                monthly_limit = monthly,
                worked_today_min = todayMin,
                worked_week_min = weekMin,
                worked_month_min = monthMin,
                daily_limit_reached = daily > 0 && todayMin >= daily * 60,
                weekly_limit_reached = weekly > 0 && weekMin >= weekly * 60,
                monthly_limit_reached = monthly > 0 && monthMin >= monthly * 60,
                schedule_type = schedule?.schedule_type,
                schedule_start_time = schedule?.schedule_start_time,
                schedule_end_time = schedule?.schedule_end_time,
                is_strict_schedule = schedule?.is_strict_schedule ?? false,
                within_schedule = schedule == null || !schedule.is_strict_schedule || inHours
            };
        }
    }
}
