/*
 * Declares work-schedule reads: a user's limits on a date, a location start time as text for a
 * user, and schedule data for filtered users.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.ViewModels;

namespace WebApi.DataAccess.Data.Repository
{
    public interface IWorkScheduleRepositry
    {
        UserLimit GetUserLimits(int userId, DateTime date);
        string GetLocationStartTime(int userId);
        object GetUserWorkScheduleData(string _location, string _departments, string _users, string _user_status);
    }
}
