/*
 * Reads and creates per-user notification rows. GetUserNotifications pages the active user's
 * notifications with optional read-state and date filters. AddUsersNotification stages one row for
 * each user of the active user's company that passes the location, department, user and status
 * filters, and saves only when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class NotificationRepository : INotificationRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public NotificationRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object GetUserNotifications(int pageNo, int pageSize, string readUnread, DateTime? _date_from, DateTime? _date_to)
        {
            var mine = _db.User_Notifications.Where(n => n.user_id == _activeUser.UserId);
            // query starts as mine and gains filters, while mine stays unfiltered so the unread
            // count below covers every notification of the user.
            var query = mine;
            // readUnread is matched case-insensitively; any other value, including null, applies
            // no read filter.
            if (string.Equals(readUnread, "read", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(n => n.is_read);
            }
            else if (string.Equals(readUnread, "unread", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(n => !n.is_read);
            }
            if (_date_from != null)
            {
                var from = _date_from.Value.Date;
                query = query.Where(n => n.date >= from);
            }
            if (_date_to != null)
            {
                // The upper bound is the midnight that starts the following day and is exclusive,
                // so every time on the _date_to day is kept; e.g. a _date_to at 15:00 keeps
                // entries up to just before the next midnight.
                var to = _date_to.Value.Date.AddDays(1);
                query = query.Where(n => n.date < to);
            }
            // total_records counts the filtered set, and unread_count ignores the filters. The
            // page is newest first with id breaking ties, and pageNo is 1-based, so pageNo 1 skips
            // nothing.
            return new
            {
                total_records = query.Count(),
                unread_count = mine.Count(n => !n.is_read),
                notifications = query.OrderByDescending(n => n.date).ThenByDescending(n => n.id).Skip((pageNo - 1) * pageSize).Take(pageSize)
                    .Select(n => new { n.id, n.type, n.subject, n.description, n.date, n.is_read, n.created_by, n.created_date }).ToList()
            };
        }

        // One row per matched user; with save false the rows are left for the caller's SaveChanges.
        public bool AddUsersNotification(string locations, string departments, string users, string user_status, DateTime? date, string type, string subject, string description, bool save)
        {
            var userIds = _db.Users.Where(u => u.company_key == _activeUser.company_key).Filter(_db, locations, departments, users, user_status).Select(u => u.user_id).ToList();
            // The rows are only staged in the context here; nothing is written until SaveChanges
            // runs.
            _db.User_Notifications.AddRange(userIds.Select(id => new User_Notification { user_id = id, type = type, subject = subject, description = description, date = date }));
            if (save)
            {
                _db.SaveChanges();
            }
            // Returns whether any user matched, even when save is false and nothing has been
            // written yet.
            return userIds.Count > 0;
        }
    }
}
