/*
 * Reads flex-time requests through the injected ApplicationDbContext and ActiveUser. Get pages the
 * active user's own requests, and ShowPendingRequestToUpperLevelManagement pages requests through
 * a given user's approval rows, either those still awaiting that user or those with a chosen
 * status. Both methods build a filtered query, count it, fetch one page ordered by date then id,
 * and load the page's related approval or makeup rows in one extra query each. The two attendance
 * methods multiply their arguments by 60 and pass them to TimeRequestQueries.
 */
using System;
using System.Linq;
using WebApi.Helpers;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class FlexTimeRepository : IFlexTimeRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public FlexTimeRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        /// <summary>
        /// Each filter applies only when its argument is non-empty or non-null, so all-null
        /// arguments return every request of the active user. total_records counts the filtered set
        /// before paging. pageNo is 1-based: pageNo 3 with pageSize 10 skips 20 rows and takes up
        /// to 10.
        /// </summary>
        public object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to)
        {
            var requests = _db.Flex_Time_Requests.Where(r => r.user_id == _activeUser.UserId);
            if (!string.IsNullOrEmpty(status))
            {
                requests = requests.Where(r => r.status == status);
            }
            if (!string.IsNullOrEmpty(searchQuery))
            {
                // Search matches a substring of either reason or type.
                requests = requests.Where(r => r.reason.Contains(searchQuery) || r.type.Contains(searchQuery));
            }
            if (_date_from != null)
            {
                // Both date bounds are cut to midnight before comparing, and each bound is
                // inclusive.
                requests = requests.Where(r => r.date >= _date_from.Value.Date);
            }
            if (_date_to != null)
            {
                requests = requests.Where(r => r.date <= _date_to.Value.Date);
            }
            int total = requests.Count();
            // Id breaks ties between requests on the same date, so page boundaries do not shift
            // between calls.
            var page = requests.OrderByDescending(r => r.date).ThenByDescending(r => r.id).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();
            var ids = page.Select(r => r.id).ToList();
            // Approvals for the whole page come from one query over the id list, joined to Users
            // for each approver's user_name; an approval whose user_id has no Users row drops out
            // of the inner join.
            var approvals = (from a in _db.Flex_Time_Request_Approvals
                             join u in _db.Users on a.user_id equals u.user_id
                             where ids.Contains(a.flex_time_request_id)
                             select new { a.id, a.flex_time_request_id, a.user_id, u.user_name, a.role_id, a.status, a.is_pending, a.reason }).ToList();
            // Makeup compensation rows for the page, loaded once and matched to each request in
            // memory below.
            var makeups = _db.Flex_Time_Request_Makeup_Compensations.Where(m => ids.Contains(m.flex_time_request_id)).ToList();
            // Each request carries its approvals in id order and its makeups as id, minutes, date
            // and compensations_type; a request with none gets empty sequences.
            return new
            {
                total_records = total,
                data = page.Select(r => new
                {
                    r.id, r.user_id, r.type, r.reason, r.minutes, r.date, r.status, r.pending_at, r.approval_flow_type, r.reject_reason, r.update_lock, r.created_date,
                    approvals = approvals.Where(a => a.flex_time_request_id == r.id).OrderBy(a => a.id),
                    makeups = makeups.Where(m => m.flex_time_request_id == r.id).Select(m => new { m.id, m.minutes, m.date, m.compensations_type })
                })
            };
        }

        /// <summary>
        /// Two modes depend on status. If it is empty or Pending, the result holds only requests
        /// still Pending whose approval row for userId is is_pending with Pending status. Any other
        /// status, e.g. Approved, selects userId's approval rows with that status, whatever the
        /// request's own status. Requesters must also pass the location, department, user and
        /// user-status filters.
        /// </summary>
        public object ShowPendingRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to, int userId, string _location, string _departments, string _users, string _user_status, string status)
        {
            bool pending = string.IsNullOrEmpty(status) || status == ApprovalStatus.Pending;
            var requests = _db.Flex_Time_Requests.Where(r => !pending || r.status == ApprovalStatus.Pending);
            var approvals = _db.Flex_Time_Request_Approvals.Where(a => a.user_id == userId && (pending ? a.is_pending && a.status == ApprovalStatus.Pending : a.status == status));
            var rows = from a in approvals
                       join r in requests on a.flex_time_request_id equals r.id
                       join u in _db.Users.Filter(_db, _location, _departments, _users, _user_status) on r.user_id equals u.user_id
                       select new
                       {
                           // approval_ fields come from the approval row and the rest from the
                           // request, so a request appears once per matching approval row of
                           // userId.
                           approval_id = a.id, approval_status = a.status, a.is_pending, approval_reason = a.reason,
                           r.id, r.user_id, u.user_name, u.user_photo, r.type, r.reason, r.minutes, r.date, r.status, r.pending_at, r.approval_flow_type, r.reject_reason, r.created_date
                       };
            if (!string.IsNullOrEmpty(searchQuery))
            {
                // Search here matches the requester's name or the reason, not the type.
                rows = rows.Where(r => r.user_name.Contains(searchQuery) || r.reason.Contains(searchQuery));
            }
            if (_date_from != null)
            {
                rows = rows.Where(r => r.date >= _date_from.Value.Date);
            }
            if (_date_to != null)
            {
                rows = rows.Where(r => r.date <= _date_to.Value.Date);
            }
            int total = rows.Count();
            // Same paging as Get: newest first, id as tie-break, pageNo 1-based.
            var page = rows.OrderByDescending(r => r.date).ThenByDescending(r => r.id).Skip(pageSize * (pageNo - 1)).Take(pageSize).ToList();
            var ids = page.Select(r => r.id).ToList();
            var makeups = _db.Flex_Time_Request_Makeup_Compensations.Where(m => ids.Contains(m.flex_time_request_id)).ToList();
            // Makeups come back as a flat list carrying flex_time_request_id rather than nested
            // per row as in Get, so callers match them by request id.
            return new { total_records = total, data = page, makeups = makeups.Select(m => new { m.id, m.flex_time_request_id, m.minutes, m.date, m.compensations_type }) };
        }

        // limit: hours, as every caller passes it.
        public void SubtractOverTimefromAttandance(DateTime dateFrom, DateTime dateTo, string userId, double limit)
        {
            // The value reaches Trim multiplied by 60; e.g. limit 8 is passed as 480.
            TimeRequestQueries.Trim(_db, dateFrom, dateTo, userId, limit * 60);
        }

        public void AddTimeToAttendanceIfLess(DateTime dateFrom, DateTime dateTo, string userId, double hours)
        {
            // The same conversion applies for Raise: hours 7.5 is passed as 450.
            TimeRequestQueries.Raise(_db, dateFrom, dateTo, userId, hours * 60);
        }
    }
}
