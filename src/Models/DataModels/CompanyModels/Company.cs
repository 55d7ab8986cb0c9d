/*
 * Company profile entity and the time zone table. The profile keeps designations, milestones and
 * media paths as plain strings.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.CompanyModels
{
    public class Company
    {
        [Key]
        public int company_id { get; set; }
        public string company_name { get; set; }
        public string company_phone { get; set; }
        public string company_address { get; set; }
        public string mailing_address { get; set; }
        /// <summary>
        /// This holds a Timezone key as a plain int, with no navigation property.
        /// </summary>
        public int timezone_id { get; set; }
        public string date_time_format { get; set; }
        public string designations { get; set; }
        public string milestones { get; set; }
        public string video_link { get; set; }
        public string photos_path { get; set; }
        public string video_thumbnail_path { get; set; }
    }

    public class Timezone
    {
        [Key]
        public int timezone_id { get; set; }
        public string timezone_name { get; set; }
        public string timezone_value { get; set; }
    }
}
