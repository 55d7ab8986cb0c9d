/*
 * One login attempt: the user, the value tried, the company, the time, and the result with
 * remarks.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class LoginLogs
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string login_attempt_value { get; set; }
        public int companY_key { get; set; }
        public DateTime login_date_time { get; set; }
        public string result { get; set; }
        public string remarks { get; set; }
    }
}
