/*
 * Company settings payload with contact details, date_time_format, timezone_id and media.
 */
using System.Collections.Generic;

namespace WebApi.Models.ViewModels
{
    public class CompanyDTO
    {
        public string company_name { get; set; }
        public string date_time_format { get; set; }
        public string company_phone { get; set; }
        public int timezone_id { get; set; }
        public string company_address { get; set; }
        public string mailing_address { get; set; }
        public string designations { get; set; }
        public string milestones { get; set; }
        public string video_link { get; set; }
        /// <summary>
        /// photos has no initialiser, so it is null when omitted. video_thumbnail_path holds a
        /// Base64FileDTO object, not a path string.
        /// </summary>
        public List<Base64FileDTO> photos { get; set; }
        public Base64FileDTO video_thumbnail_path { get; set; }
    }
}
