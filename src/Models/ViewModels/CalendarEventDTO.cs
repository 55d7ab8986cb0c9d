/*
 * Calendar event request with a title, dates, a type and a paid flag, plus the departments and
 * locations the event applies to.
 */
using System;
using System.Collections.Generic;

namespace WebApi.Models.ViewModels
{
    public class CalendarEventDTO
    {
        public string title { get; set; }
        public string description { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public string type { get; set; }
        public bool is_paid { get; set; }
        /// <summary>
        /// Both lists start empty, so omitting them gives an event linked to no dept_id or
        /// location_id, rather than a null list.
        /// </summary>
        public List<CalendarEventApplyDTO> CalendarEventApply { get; set; } = new List<CalendarEventApplyDTO>();
        public List<CalendarEventByLocationDTO> CalendarEventByLocation { get; set; } = new List<CalendarEventByLocationDTO>();
    }

    public class CalendarEventApplyDTO
    {
        public int dept_id { get; set; }
    }

    public class CalendarEventByLocationDTO
    {
        public int location_id { get; set; }
    }
}
