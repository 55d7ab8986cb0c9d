using System.Collections.Generic;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.ViewModels.ApprovalWorkFlow;

namespace WebApi.Helpers
{
    public interface IApprovalWorkFlowHelper
    {
        Task<List<WorkflowStep>> GenerateApprovalWorkFlow(int user_id, Permissions permissions);
    }

    public class ApprovalWorkFlowHelper : IApprovalWorkFlowHelper
    {
        private readonly ApplicationDbContext _context;
        private readonly ISP_Call _spCall;

        public ApprovalWorkFlowHelper(ApplicationDbContext context, ISP_Call spCall)
        {
            _context = context;
            _spCall = spCall;
        }

        public async Task<List<WorkflowStep>> GenerateApprovalWorkFlow(int user_id, Permissions permissions)
        {
            throw new System.NotImplementedException();
        }
    }
}
