/*
 * Lets the signed-in user list, create, mark as read and soft-delete notifications. Listing and
 * creation are delegated to INotificationRepository. The read and delete actions load
 * User_Notifications rows through the EF Core context, change a flag on each tracked row and save
 * once. A failure in any action becomes a 400 with the exception message.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using AutoMapper;
using BCrypt.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Models.DataModels.CompanyModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.DataModels;

namespace WebApi.Areas {
    /// <summary>
    /// An authenticated caller is required, and routes resolve under api/v1/Notification.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class NotificationController : ControllerBase {
        private readonly ApplicationDbContext _context;
        private readonly INotificationRepository _notificationRepository;
        /// <summary>
        /// The caller's UserId limits which rows the flag-changing actions touch.
        /// </summary>
        private ActiveUser _activeUser;

        public NotificationController(ApplicationDbContext dbContext, INotificationRepository notificationRepository, ActiveUser activeUser) {
            _context = dbContext;
            _notificationRepository = notificationRepository;
            _activeUser = activeUser;
        }

        /// <summary>
        /// Paging defaults to page 1 with 30 items. The filters go to the repository as given, and
        /// the result is serialized as JSON.
        /// </summary>
        [HttpGet("GetNotifications")]
        public async Task<IActionResult> GetNotifications(int pageNo = 1, int pageSize = 30, string readUnread = null, DateTime? _date_from = null, DateTime? _date_to = null) {

            try {

                var notificationList = _notificationRepository.GetUserNotifications(pageNo, pageSize, readUnread, _date_from, _date_to);
                return new JsonResult(notificationList);
            } catch (Exception excp) {
                return BadRequest(excp.Message);
            }
        }

        [HttpPost("addNotifications")]
        public async Task<IActionResult> addNotifications([FromBody] NotificationsBody n) {
            try {
                DateTime? date;
                // A missing date defaults to the server's local current time, so the stored time
                // follows the server clock rather than the client's.
                if (n.date == null) {
                    date = DateTime.Now;
                } else {
                    date = n.date;
                }
                // The repository's boolean is the response body, so a false result still returns
                // status 200.
                bool added = _notificationRepository.AddUsersNotification(n.locations, n.departments, n.users, n.user_status, date, n.type, n.subject, n.description,true);
                return new JsonResult(added);

            } catch (Exception excp) {
                return BadRequest(excp.Message);
            }
        }


        [HttpPut("markAsRead")]
        public async Task<IActionResult> markAsRead([FromBody] List<int> notificationIds) {
            try {
                // Ids owned by other users, or already read, are filtered out without error. An
                // empty or unmatched list still reports success.
                _context.User_Notifications.Where(e => notificationIds.Contains(e.id) && e.user_id == _activeUser.UserId && e.is_read == false).ToList().ForEach(i => i.is_read = true);
                _context.SaveChanges();
                return new JsonResult("Successfully updated");

            } catch (Exception excp) {
                return BadRequest(excp.Message);
            }
        }

        [HttpPut("markAllAsRead")]
        public async Task<IActionResult> markAllAsRead() {
            try {
                // Every unread row of the caller is loaded into memory before its flag is set, so
                // the cost grows with the unread count.
                _context.User_Notifications.Where(e =>e.user_id==_activeUser.UserId && e.is_read == false).ToList().ForEach(i => i.is_read = true);
                _context.SaveChanges();
                return new JsonResult("Successfully updated");

            } catch (Exception excp) {
                return BadRequest(excp.Message);
            }
        }

        [HttpDelete("deleteNotifications")]
        public async Task<IActionResult> deleteNotifications([FromBody] List<int> notificationIds) {
            try {
                // Deletion only sets is_deleted and leaves the rows in the table. Read and unread
                // rows are both affected.
                _context.User_Notifications.Where(e => notificationIds.Contains(e.id) && e.user_id == _activeUser.UserId).ToList().ForEach(i => i.is_deleted = true);
                _context.SaveChanges();

                return new JsonResult("Successfully deleted");

            } catch (Exception excp) {
                return BadRequest(excp.Message);
            }
        }

    }
}
