/*
 * Notification row for one user_id, with type, subject and description text, plus read and deleted
 * flags and creation details.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class User_Notification
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string type { get; set; }
        public string subject { get; set; }
        public string description { get; set; }
        /// <summary>
        /// The date field is nullable, unlike created_date.
        /// </summary>
        public DateTime? date { get; set; }
        public bool is_read { get; set; }
        public bool is_deleted { get; set; }
        public int created_by { get; set; }
        public DateTime created_date { get; set; }
    }
}
