/*
 * Reads evaluation requests for lists, approval queues and reports. Get pages the active user's
 * own requests, and ShowPendingEvaluationRequestToUpperLevelManagement pages the approvals waiting
 * on that user. GetReport and GetEvaluationResult build filtered request queries and hand them to
 * Rows. Rows pages the request rows, then attaches approver names and answer records from two
 * batched queries. GetImmediateEvalUsers narrows users by the access level of the active user's
 * role. GetUsersToGenerateEvaluations reads every company with query filters switched off. The
 * paged methods share one paging rule through Page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WebApi.Helpers;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class EvaluationRepository : IEvaluationRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;

        public EvaluationRepository(ApplicationDbContext db, ActiveUser activeUser)
        {
            _db = db;
            _activeUser = activeUser;
        }

        public object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to)
        {
            // Only the active user's own requests are read. Each filter below is added only when
            // its argument is given.
            var q = _db.Evaluation_Requests.Where(r => r.user_id == _activeUser.UserId);
            if (!string.IsNullOrEmpty(status))
            {
                q = q.Where(r => r.status == status);
            }
            if (!string.IsNullOrEmpty(searchQuery))
            {
                // The search text matches the type or the status as a substring.
                q = q.Where(r => r.type.Contains(searchQuery) || r.status.Contains(searchQuery));
            }
            if (_date_from != null)
            {
                q = q.Where(r => r.evaluation_date >= _date_from.Value.Date);
            }
            if (_date_to != null)
            {
                // The upper bound covers the whole day: a _date_to at 14:00 keeps requests dated
                // before the next midnight.
                q = q.Where(r => r.evaluation_date < _date_to.Value.Date.AddDays(1));
            }
            // total counts every match before paging and is repeated on each returned row as
            // total_records.
            int total = q.Count();
            // Newest evaluation first, with id breaking ties so that pages do not overlap.
            return Page(q.OrderByDescending(r => r.evaluation_date).ThenByDescending(r => r.id), pageNo, pageSize).Select(r => new
            {
                r.id,
                r.user_id,
                r.evaluation_date,
                r.evaluation_template_id,
                r.type,
                r.status,
                r.is_probation,
                r.pending_at,
                pending_at_name = _db.Users.Where(u => u.user_id == r.pending_at).Select(u => u.user_name).FirstOrDefault(),
                r.approval_flow_type,
                r.created_date,
                total_records = total
            }).ToList();
        }

        public object ShowPendingEvaluationRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to)
        {
            // Approvals assigned to the active user that are both flagged pending and in the
            // Pending status, joined with the request and its user.
            var q = from a in _db.Evaluation_Request_Approvals
                    join r in _db.Evaluation_Requests on a.evaluation_request_id equals r.id
                    join u in _db.Users on r.user_id equals u.user_id
                    where a.user_id == _activeUser.UserId && a.is_pending && a.status == ApprovalStatus.Pending
                    select new { approval_id = a.id, evaluation_request_id = r.id, r.user_id, u.user_name, u.user_photo, r.evaluation_date, r.evaluation_template_id, r.type, r.is_probation, r.status, r.created_date };
            if (!string.IsNullOrEmpty(searchQuery))
            {
                q = q.Where(x => x.user_name.Contains(searchQuery) || x.type.Contains(searchQuery));
            }
            if (_date_from != null)
            {
                q = q.Where(x => x.evaluation_date >= _date_from.Value.Date);
            }
            if (_date_to != null)
            {
                q = q.Where(x => x.evaluation_date < _date_to.Value.Date.AddDays(1));
            }
            int total = q.Count();
            // The page is read from the database first and then projected in memory to add
            // total_records.
            return Page(q.OrderByDescending(x => x.approval_id), pageNo, pageSize).ToList().Select(x => new { x.approval_id, x.evaluation_request_id, x.user_id, x.user_name, x.user_photo, x.evaluation_date, x.evaluation_template_id, x.type, x.is_probation, x.status, x.created_date, total_records = total }).ToList();
        }

        public Task<List<EvaluationReportRow>> GetReport(int company_key, int pageNo, int pageSize, string _location, string _departments, string _user_status, string _request_status, string _request_type, string _date_from, string _date_to, string _users)
        {
            // Users of the given company after the shared filters. The query is not executed here;
            // it becomes a subquery of the request query.
            var users = _db.Users.Where(u => u.company_key == company_key).Filter(_db, _location, _departments, _users, _user_status);
            var q = _db.Evaluation_Requests.Where(r => users.Any(u => u.user_id == r.user_id));
            if (!string.IsNullOrEmpty(_request_status))
            {
                q = q.Where(r => r.status == _request_status);
            }
            if (!string.IsNullOrEmpty(_request_type))
            {
                q = q.Where(r => r.type == _request_type);
            }
            // Date bounds arrive as text, and a value that TryParse rejects leaves that side open.
            if (DateTime.TryParse(_date_from, out var from))
            {
                q = q.Where(r => r.evaluation_date >= from.Date);
            }
            if (DateTime.TryParse(_date_to, out var to))
            {
                q = q.Where(r => r.evaluation_date < to.Date.AddDays(1));
            }
            // true orders the report newest first.
            return Rows(q, true, pageNo, pageSize);
        }

        // The users' requests that the active user has answered, in the order of the answers, so the caller's LastOrDefault is the one just answered.
        public async Task<List<EvaluationReportRow>> GetEvaluationResult(int company_key, int activeUserId, string userIds)
        {
            var ids = UsersFilter.Ids(userIds);
            // Result rows written by activeUserId, each paired with the request its approval
            // belongs to. The query is used twice, once as a subquery and once grouped.
            var answers = from s in _db.Evaluation_Approval_Results_2
                          join a in _db.Evaluation_Request_Approvals on s.evaluation_approval_id equals a.id
                          where s.user_id == activeUserId
                          select new { s.id, a.evaluation_request_id };
            // Requests of the listed users that the active user answered, limited to users of the
            // given company.
            var q = _db.Evaluation_Requests.Where(r => ids.Contains(r.user_id) && answers.Any(x => x.evaluation_request_id == r.id) && _db.Users.Any(u => u.user_id == r.user_id && u.company_key == company_key));
            // Maps each request id to its highest result id, the latest answer, which becomes the
            // sort key.
            var lastAnswer = await answers.GroupBy(x => x.evaluation_request_id).Select(g => new { g.Key, id = g.Max(x => x.id) }).ToDictionaryAsync(x => x.Key, x => x.id);
            // pageNo 1 and int.MaxValue give Skip(0) and Take(int.MaxValue), so every row is
            // returned. Each row has at least one answer, so the dictionary lookup finds its key.
            return (await Rows(q, false, 1, int.MaxValue)).OrderBy(r => lastAnswer[r.id]).ToList();
        }

        public object GetImmediateEvalUsers(int permissionId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users)
        {
            // First throws when the active user's row is not found.
            var me = _db.Users.First(u => u.user_id == _activeUser.UserId);
            var perm = _db.Role_Permissions.FirstOrDefault(p => p.role_id == me.role_id && p.permission_id == permissionId);
            var users = _db.Users.Where(u => u.company_key == me.company_key).Filter(_db, _location, _departments, _users, _user_status);
            var myDeps = _db.User_Departments.Where(d => d.uid == me.user_id).Select(d => d.depid).ToList();
            // The role's access level counts only with the read right. Without it, or with an
            // unrecognized level, the default case returns no users.
            switch (perm != null && perm.read ? perm.access_level : null)
            {
                case "All":
                    break;
                case "Location":
                // Both spellings keep users with the same user_location as the active user.
                case "Locations":
                    users = users.Where(u => u.user_location == me.user_location);
                    break;
                case "Department":
                    // Users who share any department with the active user.
                    users = users.Where(u => _db.User_Departments.Any(d => d.uid == u.user_id && myDeps.Contains(d.depid)));
                    break;
                case "Custom":
                    var entities = _db.Role_Custom_Permissions.Where(c => c.role_id == me.role_id && c.permission_id == permissionId).Select(c => c.entity_id).ToList();
                    var locations = entities.Select(e => e.ToString()).ToList();
                    // Custom entity ids are matched both as location ids (as text against
                    // user_location) and as department ids. Example: entities 4 and 9 keep users
                    // at location "4" or "9" and members of department 4 or 9.
                    users = users.Where(u => locations.Contains(u.user_location) || _db.User_Departments.Any(d => d.uid == u.user_id && entities.Contains(d.depid)));
                    break;
                case "Self":
                    users = users.Where(u => u.user_id == me.user_id);
                    break;
                default:
                    // An always-false predicate keeps the query type while returning nothing.
                    users = users.Where(u => false);
                    break;
            }
            // total counts before paging, and evaluations are loaded only for the page's users.
            int total = users.Count();
            var page = Page(users.OrderBy(u => u.user_name), pageNo, pageSize).Select(u => new
            {
                u.user_id,
                u.user_name,
                u.user_email,
                u.user_photo,
                role = _db.Roles.Where(r => r.id == u.role_id).Select(r => r.name).FirstOrDefault(),
                u.user_doj,
                u.status
            }).ToList();
            var ids = page.Select(u => u.user_id).ToList();
            // Immediate evaluations of the page's users, newest first. The left join keeps
            // evaluations whose category row is missing, with category_name null.
            var evaluations = (from e in _db.Immediate_Evaluation
                               where ids.Contains(e.user_id)
                               join c in _db.Category on e.category_id equals c.category_id into cs
                               from c in cs.DefaultIfEmpty()
                               orderby e.created_date descending
                               select new { e.id, e.user_id, e.score, e.reason, e.category_id, category_name = c.category_name, e.created_by, e.created_date }).ToList();
            return page.Select(u => new
            {
                u.user_id,
                u.user_name,
                u.user_email,
                u.user_photo,
                u.role,
                u.user_doj,
                u.status,
                immediate_evaluations = evaluations.Where(e => e.user_id == u.user_id).ToList(),
                total_records = total
            }).ToList();
        }

        /// <summary>
        /// After the query, the join date is turned into whole seconds since the Unix epoch; a date
        /// one day after the epoch gives 86400.
        /// </summary>
        public List<EvaluationDueRow> GetUsersToGenerateEvaluations()
        {
            // Query filters are switched off for both sets, so neither soft delete nor the tenant
            // filter applies, and users of every company are read.
            var requests = _db.Evaluation_Requests.IgnoreQueryFilters();
            // Only users with status 1 and a join date are read. The latest request date and its
            // type use the same ordering, so both describe the same request.
            return _db.Users.IgnoreQueryFilters().Where(u => u.status == 1 && u.user_doj != null).Select(u => new
            {
                u.user_id,
                u.company_key,
                u.user_doj,
                evaluation_date = requests.Where(r => r.user_id == u.user_id).OrderByDescending(r => r.evaluation_date).ThenByDescending(r => r.id).Select(r => (DateTime?)r.evaluation_date).FirstOrDefault(),
                eva_type = requests.Where(r => r.user_id == u.user_id).OrderByDescending(r => r.evaluation_date).ThenByDescending(r => r.id).Select(r => r.type).FirstOrDefault(),
                u.user_probation,
                u.recurrent_eve,
                u.in_probation,
                u.eva_after_probation
            }).ToList().Select(u => new EvaluationDueRow
            {
                user_id = u.user_id,
                company_key = u.company_key,
                user_doj = (long)(u.user_doj.Value - DateTime.UnixEpoch).TotalSeconds,
                evaluation_date = u.evaluation_date,
                eva_type = u.eva_type,
                user_probation = u.user_probation,
                recurrent_eve = u.recurrent_eve,
                in_probation = u.in_probation,
                eva_after_probation = u.eva_after_probation
            }).ToList();
        }

        private async Task<List<EvaluationReportRow>> Rows(IQueryable<Evaluation_Requests> q, bool latestFirst, int pageNo, int pageSize)
        {
            // total counts the filtered requests before the user join and paging.
            int total = await q.CountAsync();
            var query = from r in q
                              join u in _db.Users on r.user_id equals u.user_id
                              select new EvaluationReportRow
                              {
                                  id = r.id,
                                  user_id = u.user_id,
                                  user_name = u.user_name,
                                  role = _db.Roles.Where(x => x.id == u.role_id).Select(x => x.name).FirstOrDefault(),
                                  user_photo = u.user_photo,
                                  evaluation_date = r.evaluation_date,
                                  evaluation_type = r.type,
                                  status = r.status,
                                  user_doj = u.user_doj,
                                  pending_at = _db.Users.Where(p => p.user_id == r.pending_at).Select(p => p.user_name).FirstOrDefault(),
                                  total_records = total
                              };
            // Newest first for reports and oldest first otherwise, with id as the tie-breaker.
            query = latestFirst ? query.OrderByDescending(r => r.evaluation_date).ThenByDescending(r => r.id) : query.OrderBy(r => r.evaluation_date).ThenBy(r => r.id);
            var rows = await Page(query, pageNo, pageSize).ToListAsync();
            var ids = rows.Select(r => r.id).ToList();
            // Approvals and answer records are fetched once for the whole page and matched to rows
            // in memory, rather than with one query per row.
            var approvals = await (from a in _db.Evaluation_Request_Approvals
                                   where ids.Contains(a.evaluation_request_id)
                                   join u in _db.Users on a.user_id equals u.user_id
                                   orderby a.id
                                   select new { a.id, a.evaluation_request_id, a.status, u.user_name }).ToListAsync();
            var approvalIds = approvals.Select(a => a.id).ToList();
            var results = await (from s in _db.Evaluation_Approval_Results_2
                                 where approvalIds.Contains(s.evaluation_approval_id)
                                 join u in _db.Users on s.user_id equals u.user_id
                                 orderby s.id
                                 select new { s.id, s.evaluation_approval_id, s.user_id, u.user_name, s.total_questions_count, s.answered_questions_count, s.skipped_questions_count, s.given_questions_total_marks, s.given_points, s.points_average, s.answers, s.created_date }).ToListAsync();
            foreach (var row in rows)
            {
                var mine = approvals.Where(a => a.evaluation_request_id == row.id).ToList();
                // approved_by lists the distinct names of approvers whose status is Approved,
                // separated by ", ". A request with none gets an empty string.
                row.approved_by = string.Join(", ", mine.Where(a => a.status == ApprovalStatus.Approved).Select(a => a.user_name).Distinct());
                // template_questions holds the answer records of the row's approvals, in result id
                // order.
                row.template_questions = results.Where(s => mine.Any(a => a.id == s.evaluation_approval_id)).ToList();
            }
            return rows;
        }

        /// <summary>
        /// Pages start at 1, and pageNo 0 or below acts as 1. Example: pageNo 2 with pageSize 10
        /// skips 10 rows and takes 10.
        /// </summary>
        private static IQueryable<T> Page<T>(IQueryable<T> q, int pageNo, int pageSize) => q.Skip((Math.Max(pageNo, 1) - 1) * pageSize).Take(pageSize);
    }
}
