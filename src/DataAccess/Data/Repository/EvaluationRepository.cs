using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
            throw new NotImplementedException();
        }

        public object ShowPendingEvaluationRequestToUpperLevelManagement(int pageNo, int pageSize, string searchQuery, DateTime? _date_from, DateTime? _date_to)
        {
            throw new NotImplementedException();
        }

        public Task<List<dynamic>> GetReport(int company_key, int pageNo, int pageSize, string _location, string _departments, string _user_status, string _request_status, string _request_type, string _date_from, string _date_to, string _users)
        {
            throw new NotImplementedException();
        }

        public Task<List<dynamic>> GetEvaluationResult(int company_key, int activeUserId, string userIds)
        {
            throw new NotImplementedException();
        }

        public object GetImmediateEvalUsers(int permissionId, string _user_status, int pageNo, int pageSize, string _location, string _departments, string _users)
        {
            throw new NotImplementedException();
        }

        public List<dynamic> GetUsersToGenerateEvaluations()
        {
            throw new NotImplementedException();
        }
    }
}
