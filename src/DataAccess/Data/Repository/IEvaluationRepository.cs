using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface IEvaluationRepository
    {
        object Get(string status, int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to);
        object ShowPendingEvaluationRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to);
        Task<List<dynamic>> GetReport(int company_key, int pageNo, int pageSize, string _location, string _departments, string _user_status, string _request_status, string _request_type, string _date_from, string _date_to, string _users);
        Task<List<dynamic>> GetEvaluationResult(int company_key, int activeUserId, string userIds);
        object GetImmediateEvalUsers(int permissionId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users);
        List<dynamic> GetUsersToGenerateEvaluations();
    }
}
