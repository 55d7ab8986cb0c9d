/*
 * Queued invocable that receives one report schedule through its Payload property, which the queue
 * sets before calling Invoke. It splits the filters string and prints each key to the console.
 */
using Coravel.Invocable;
using System;
using System.Threading.Tasks;
using WebApi.DataAccess.Data.Repository;

namespace WebApi.Services
{
    public class ReportQueue : IInvocable, IInvocableWithPayload<ReportPayload>
    {
        private ISP_Call _spCall;
        public ReportPayload Payload { get; set; }

        public ReportQueue(ISP_Call spCall)
        {
            _spCall = spCall;
        }

        public async Task Invoke()
        {
            string email = Payload.email;
            string report_type = Payload.report_type;
            string weekly_day = Payload.weekly_day;
            string custom_days = Payload.custom_days;
            string report_time = Payload.report_time;
            string report_format = Payload.report_format;
            string filters = Payload.filters;

            // filters needs at least three ':'-separated parts, or add[2] throws. For example,
            // "a:b:k1&k2;x" gives group[0] "k1&k2" and the keys "k1" and "k2".
            string[] add = filters.Split(':');
            string[] group = add[2].Split(';');
            string[] keys = group[0].Split('&');
            foreach (string obj in keys)
            {
                Console.WriteLine(obj);
            }
        }
    }
}
