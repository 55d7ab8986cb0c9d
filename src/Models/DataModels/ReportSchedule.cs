/*
 * A scheduled report: where it is sent, which report, when it runs and in what format, with every
 * setting and the filters stored as strings that readers must parse.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class ReportSchedule
    {
        [Key]
        public int id { get; set; }
        public string email { get; set; }
        public string report_type { get; set; }
        public string weekly_day { get; set; }
        public string custom_days { get; set; }
        public string report_time { get; set; }
        public string report_format { get; set; }
        public string filters { get; set; }
    }
}
