/*
 * Declares the overtime operations implemented by OverTimeRepository: paged own requests, paged
 * requests by approval status for a given user, and two attendance adjustments, where limit is
 * passed on as given and hours is passed on times 60.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface IOverTimeRepository
    {
        object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to);
        object ShowPendingRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, string type, DateTime? _date_from, DateTime? _date_to, int userId, string _location, string _departments, string _users, string _user_status, string status);
        void SubtractOverTimefromAttandance(DateTime dateFrom, DateTime dateTo, string userId, double limit);
        void AddTimeToAttendanceIfLess(DateTime dateFrom, DateTime dateTo, string userId, double hours);
    }
}
