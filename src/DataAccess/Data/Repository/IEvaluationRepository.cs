using System;
using System.Collections.Generic;
using System.Threading.Tasks;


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

    public class EvaluationReportRow
    {
        public int id { get; set; }
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string role { get; set; }
        public string user_photo { get; set; }
        public DateTime evaluation_date { get; set; }
        public string evaluation_type { get; set; }
        public string status { get; set; }
        public DateTime? user_doj { get; set; }
        public string pending_at { get; set; }
        public string approved_by { get; set; }
        public object template_questions { get; set; }
        public int total_records { get; set; }
    }

    public class EvaluationDueRow
    {
        public int user_id { get; set; }
        public long? user_doj { get; set; }
        public DateTime? evaluation_date { get; set; }
        public string eva_type { get; set; }
        public int user_probation { get; set; }
        public string recurrent_eve { get; set; }
        public bool in_probation { get; set; }
        public bool eva_after_probation { get; set; }
    }
}
