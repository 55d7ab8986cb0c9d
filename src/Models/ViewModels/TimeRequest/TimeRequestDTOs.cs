/*
 * Request shapes for time requests: a flex-time entry with its make-up compensations, an overtime
 * entry, and a forced rejection by id.
 */
using System;
using System.Collections.Generic;

namespace WebApi.Models.ViewModels.TimeRequest
{
    public class FlexTimeDTO
    {
        public string type { get; set; }
        public string reason { get; set; }
        public int minutes { get; set; }
        public DateTime date { get; set; }
        /// <summary>
        /// MakeUpCompensations starts empty, so a flex request without compensations has an empty
        /// list rather than null.
        /// </summary>
        public List<MakeUpCompensationDTO> MakeUpCompensations { get; set; } = new List<MakeUpCompensationDTO>();
    }

    public class MakeUpCompensationDTO
    {
        public int minutes { get; set; }
        public DateTime date { get; set; }
        public string compensations_type { get; set; }
    }

    public class OverTimeDTO
    {
        public DateTime date { get; set; }
        /// <summary>
        /// The hours field is typed DateTime, not as a numeric count.
        /// </summary>
        public DateTime hours { get; set; }
        public string reason { get; set; }
    }

    public class ForceRejectDTO
    {
        public int id { get; set; }
        public string reason { get; set; }
    }
}
