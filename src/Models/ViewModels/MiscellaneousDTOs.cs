/*
 * Small request and response shapes: per-user limits, user picker rows, per-category notification
 * counts, and a birthday list with a total.
 */
using System;
using System.Collections.Generic;

namespace WebApi.Models.ViewModels
{
    public class UserLimit
    {
        /// <summary>
        /// The daily, weekly and monthly limits are doubles, so fractional values are allowed.
        /// </summary>
        public double daily { get; set; }
        public double weekly { get; set; }
        public double monthly { get; set; }
    }

    public class UsersFilterDTO
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string user_email { get; set; }
        public string user_photo { get; set; }
    }

    public class GetAllNotificationsCount
    {
        public int edit_time_count { get; set; }
        public int flex_time_count { get; set; }
        public int over_time_count { get; set; }
        public int time_off_count { get; set; }
        public int evaluations_count { get; set; }
        public int late_time_count { get; set; }
        public int other_count { get; set; }
    }

    public class UsersBirthdayList
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string user_photo { get; set; }
        /// <summary>
        /// user_dob is nullable, so a user without a recorded birth date has null here.
        /// </summary>
        public DateTime? user_dob { get; set; }
    }

    public class BirthDayNotificationModel
    {
        /// <summary>
        /// total_counts is set separately from users, which starts empty; nothing here keeps the
        /// two in step.
        /// </summary>
        public int total_counts { get; set; }
        public List<UsersBirthdayList> users { get; set; } = new List<UsersBirthdayList>();
    }
}
