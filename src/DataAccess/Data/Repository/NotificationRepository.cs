using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }

        public bool AddUsersNotification(string locations, string departments, string users, string user_status, DateTime? date, string type, string subject, string description, bool flag)
        {
            throw new NotImplementedException();
        }
    }
}
