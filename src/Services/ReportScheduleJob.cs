/*
 * Reads every report schedule row and queues one ReportQueue invocation per row, with that row's
 * fields in a ReportPayload. The queued work runs later through the injected queue, not inside
 * this method.
 */
using Coravel.Invocable;
using Coravel.Queuing.Interfaces;
using System.Linq;
using System.Threading.Tasks;
using WebApi.DataAccess.Data;

namespace WebApi.Services
{
    public class ReportScheduleJob : IInvocable
    {
        private readonly ApplicationDbContext _context;
        private readonly IQueue _queue;
        public ReportScheduleJob(ApplicationDbContext context, IQueue queue)
        {
            _context = context;
            _queue = queue;
        }

        public async Task Invoke()
        {
            using (ApplicationDbContext context = _context)
            {
                // Projects only the seven columns the payload needs and loads them with ToList
                // before any queuing starts.
                var reportschedules = context.ReportSchedules.Select(s => new { s.email, s.report_type, s.weekly_day, s.custom_days, s.report_time, s.report_format, s.filters }).ToList();
                foreach (var report in reportschedules)
                {
                    ReportPayload obj = new ReportPayload();

                    obj.email = report.email;
                    obj.report_type = report.report_type;
                    obj.weekly_day = report.weekly_day;
                    obj.custom_days = report.custom_days;
                    obj.report_time = report.report_time;
                    obj.report_format = report.report_format;
                    obj.filters = report.filters;

                    // Each row gets its own payload object, so queued runs share no state.
                    _queue.QueueInvocableWithPayload<ReportQueue, ReportPayload>(obj);
                } 
            }
        }
    }
}
