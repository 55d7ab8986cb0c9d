/*
 * Event fields for callers: the Calendar_Event columns without is_deleted.
 */
using System;

namespace WebApi.Models.DataModels
{
    public class CalendarEvent_DTO
    {
        public int id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public string type { get; set; }
        public bool is_paid { get; set; }
    }
}
