/*
 * Records a time entry and keeps that day's attendance total in step with it. Add stages a Checkin
 * row and then finds or creates the Attendance row for the start date, taking the daily limit for
 * a new row from IWorkScheduleRepositry.GetUserLimits. Both rows are then saved in one SaveChanges
 * call.
 */
using System;
using System.Linq;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels;

namespace WebApi.Helpers
{
    public interface ICheckinHelper
    {
        void Add(DateTime date_start, DateTime date_end, int user_id, int task_id, int project_id, int is_break, string notes = null, bool is_manual = false, bool is_approved = false, bool is_running = false);
    }

    public class CheckinHelper : ICheckinHelper
    {
        private readonly ApplicationDbContext _context;
        private readonly IWorkScheduleRepositry _workScheduleRepository;

        public CheckinHelper(ApplicationDbContext context, IWorkScheduleRepositry workScheduleRepository)
        {
            _context = context;
            _workScheduleRepository = workScheduleRepository;
        }

        // Stores the check-in and adds its minutes (breaks excluded) to the day's attendance.
        public void Add(DateTime date_start, DateTime date_end, int user_id, int task_id, int project_id, int is_break, string notes = null, bool is_manual = false, bool is_approved = false, bool is_running = false)
        {
            // checkin_start and checkin_end are Unix seconds for the same instants. new
            // DateTimeOffset(DateTime) uses offset zero for Utc kinds and the local offset for any
            // other kind.
            _context.Checkins.Add(new Checkin
            {
                user_id = user_id,
                task_id = task_id,
                project_id = project_id,
                date_start = date_start,
                date_end = date_end,
                checkin_start = new DateTimeOffset(date_start).ToUnixTimeSeconds(),
                checkin_end = new DateTimeOffset(date_end).ToUnixTimeSeconds(),
                is_break = is_break,
                notes = notes,
                is_manual = is_manual,
                is_approved = is_approved,
                is_running = is_running
            });
            // The entry counts toward the day it starts, so an entry that crosses midnight is
            // added entirely to the start day.
            var attendance = _context.Attendance.FirstOrDefault(a => a.user_id == user_id && a.date == date_start.Date);
            if (attendance == null)
            {
                // daily_limit is set only here, when the row is created; an existing row keeps its
                // value.
                attendance = new Attendance
                {
                    user_id = user_id,
                    date = date_start.Date,
                    daily_limit = _workScheduleRepository.GetUserLimits(user_id, date_start.Date).daily
                };
                _context.Attendance.Add(attendance);
            }
            // Any non-zero is_break is stored but not counted. Minutes are truncated: 08:00 to
            // 09:30:50 adds 90. An end before the start adds a negative amount.
            if (is_break == 0)
            {
                attendance.total_worked_min += (int)(date_end - date_start).TotalMinutes;
            }
            // One save stores both the check-in and the attendance change.
            _context.SaveChanges();
        }
    }
}
