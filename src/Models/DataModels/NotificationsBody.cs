/*
 * A set of notification fields with no [Key], so it is a plain carrier rather than a stored row,
 * with its targets given as strings.
 */
using System;

namespace WebApi.Models.DataModels
{
    public class NotificationsBody
    {
        public string locations { get; set; }
        public string departments { get; set; }
        public string users { get; set; }
        public string user_status { get; set; }
        /// <summary>
        /// Nullable, so it may be left out.
        /// </summary>
        public DateTime? date { get; set; }
        public string type { get; set; }
        public string subject { get; set; }
        public string description { get; set; }
    }
}
