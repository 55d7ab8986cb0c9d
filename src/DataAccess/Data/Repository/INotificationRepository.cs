/*
 * Declares notification reads and writes: a paged list for the active user filtered by read state
 * and date, and bulk creation for filtered users with optional immediate saving.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface INotificationRepository
    {
        object GetUserNotifications(int pageNo, int pageSize, string readUnread, DateTime? _date_from, DateTime? _date_to);
        bool AddUsersNotification(string locations, string departments, string users, string user_status, DateTime? date, string type, string subject, string description, bool save);
    }
}
