using System;
using WebApi.DataAccess.Data;

namespace WebApi.Helpers
{
    public interface ICheckinHelper
    {
        void Add(DateTime date_start, DateTime date_end, int user_id, int task_id, int project_id, int is_break, string notes = null, bool is_manual = false, bool is_approved = false, bool is_running = false);
    }

    public class CheckinHelper : ICheckinHelper
    {
        private readonly ApplicationDbContext _context;

        public CheckinHelper(ApplicationDbContext context)
        {
            _context = context;
        }

        public void Add(DateTime date_start, DateTime date_end, int user_id, int task_id, int project_id, int is_break, string notes = null, bool is_manual = false, bool is_approved = false, bool is_running = false)
        {
            throw new NotImplementedException();
        }
    }
}
