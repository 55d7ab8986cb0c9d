/*
 * An event with its dates, type and paid flag, plus two link tables that tie events to places.
 * Apply rows hold an optional department or location, and ByLocation rows hold a required
 * location. Each table carries its own is_deleted flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Calendar_Event
    {
        [Key]
        public int id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public string type { get; set; }
        public bool is_paid { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Calendar_Event_Apply
    {
        [Key]
        public int id { get; set; }
        public int calendar_event_id { get; set; }
        /// <summary>
        /// Both ids are nullable, so a single row can name a department, a location, both or
        /// neither.
        /// </summary>
        public int? dept_id { get; set; }
        public int? loc_id { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Calendar_Event_ByLocation
    {
        [Key]
        public int id { get; set; }
        public int calendar_event_id { get; set; }
        public int location_id { get; set; }
        public bool is_deleted { get; set; }
    }
}
