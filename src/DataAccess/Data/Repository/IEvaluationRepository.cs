/*
 * Declares evaluation reads: paged views of one's own evaluations and of those for upper-level
 * management, both with search and date bounds, and report rows filtered by company, location,
 * department, user, status, request type and date strings. It also declares results for a list of
 * user ids, paged users for immediate evaluation under a permission, and the rows of users due for
 * evaluation generation. The report and result lookups are asynchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.Models.DataModels;

namespace WebApi.DataAccess.Data.Repository
{
    public interface IEvaluationRepository
    {
        object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to);
        object ShowPendingEvaluationRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to);
        Task<List<EvaluationReportRow>> GetReport(int company_key, int pageNo, int pageSize, string _location, string _departments, string _user_status, string _request_status, string _request_type, string _date_from, string _date_to, string _users);
        Task<List<EvaluationReportRow>> GetEvaluationResult(int company_key, int activeUserId, string userIds);
        object GetImmediateEvalUsers(int permissionId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users);
        List<EvaluationDueRow> GetUsersToGenerateEvaluations();
    }
}
