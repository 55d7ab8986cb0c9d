/*
 * An audit row naming the controller and action that ran, a type, the affected entity's integer
 * id, free-text notes, the acting user and the time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.Logging
{
    public class Logs
    {
        [Key]
        public int id { get; set; }
        public string controller { get; set; }
        public string action { get; set; }
        public string type { get; set; }
        public int entity_id { get; set; }
        public string notes { get; set; }
        public int user_id { get; set; }
        public DateTime created_date { get; set; }
    }
}
