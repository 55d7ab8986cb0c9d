/*
 * Declares calendar reads: event DTOs between two dates, per-user calendar data for a department,
 * and a summary over a date range. The last two are narrowed by location, department, user and
 * user-status filter strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels;

namespace WebApi.DataAccess.Data.Repository
{
    public interface ICalendarRepository
    {
        List<CalendarEvent_DTO> Get(DateTime startDate, DateTime endDate);
        object GetUserDataCalender(int departmentId, string _location, string _departments, string _users, string _user_status);
        object GetADaySummary(DateTime startDate, DateTime endDate, int departmentId, string _location, string _departments, string _users, string _user_status);
    }
}
