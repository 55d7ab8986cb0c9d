/*
 * Narrows a user query by comma-separated filter strings and turns one company's filtered users
 * into work-schedule rows. Filter parses each list, mostly through Ids, and adds one Where for
 * each list that is not empty. The lists are therefore ANDed together, while the values inside one
 * list are ORed. WorkScheduleData applies Filter to the company's users, joins each user to that
 * company's schedule rows, sorts by user name and loads the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;

namespace WebApi.DataAccess.Data.Repository
{
    public static class UsersFilter
    {
        // Keeps the users of the comma-separated locations, departments, user ids and statuses (a number, or
        // "active" / "inactive"); empty means no filter.
        public static IQueryable<User> Filter(this IQueryable<User> users, ApplicationDbContext db, string _location, string _departments, string _users, string _user_status)
        {
            // user_location is a string, so the parsed ids go back to text before comparing, which
            // trims them: " 07" becomes "7".
            var locations = Ids(_location).Select(i => i.ToString()).ToList();
            var departments = Ids(_departments);
            var userIds = Ids(_users);
            if (locations.Count > 0)
            {
                users = users.Where(u => locations.Contains(u.user_location));
            }
            if (departments.Count > 0)
            {
                // A user matches when any of its User_Departments rows has a listed depid; the
                // test is a correlated Any, so a user in several listed departments still appears
                // once.
                users = users.Where(u => db.User_Departments.Any(d => d.uid == u.user_id && departments.Contains(d.depid)));
            }
            if (userIds.Count > 0)
            {
                users = users.Where(u => userIds.Contains(u.user_id));
            }
            // Numbers are kept as they are, "active" in any case maps to 1, and any other word
            // maps to 0: "1, Inactive" gives [1, 0].
            var statuses = (_user_status ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out int status) ? status : s.ToLower() == "active" ? 1 : 0).ToList();
            if (statuses.Count > 0)
            {
                users = users.Where(u => statuses.Contains(u.status));
            }
            return users;
        }

        /// <summary>
        /// Non-numeric entries are dropped: "1,,a, 2" gives [1, 2]. Null, an empty string, or a
        /// list of only unparsable entries gives an empty list, which the filter treats as no
        /// filter.
        /// </summary>
        public static List<int> Ids(string csv)
        {
            return (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
        }

        public static List<WorkScheduleSettingsDTO> WorkScheduleData(ApplicationDbContext db, int company, string _location, string _departments, string _users, string _user_status)
        {
            // This is an inner join, so users with no schedule row in the company are left out,
            // and a user with several rows appears once per row.
            return (from u in db.Users.Where(u => u.company_key == company).Filter(db, _location, _departments, _users, _user_status)
                    join s in db.Schedules on u.user_id equals s.user_id
                    where s.company_id == company
                    orderby u.user_name
                    select new WorkScheduleSettingsDTO
                    {
                        user_id = u.user_id,
                        user_name = u.user_name,
                        is_strict_schedule = s.is_strict_schedule,
                        schedule_type = s.schedule_type,
                        schedule_start_time = s.schedule_start_time,
                        schedule_end_time = s.schedule_end_time,
                        break_start_time = s.break_start_time,
                        break_end_time = s.break_end_time,
                        schedule_daily_limit = s.schedule_daily_limit,
                        schedule_weekly_limit = s.schedule_weekly_limit,
                        schedule_monthly_limit = s.schedule_monthly_limit,
                        schedule_min_hrs = s.schedule_min_hrs
                    }).ToList();
        }
    }
}
