/*
 * Notification endpoint tests on the shared api fixture. An admin adds notifications through
 * addNotifications, targeting departments, locations, user ids and user status. The tests read
 * them back per user with paging, date and read-state filters, mark and delete them, and check
 * that ids belonging to another user stay untouched. The last test seeds pending requests and
 * approvals of several kinds plus birthdays, and checks the per-type counts and birthday list from
 * GetRequestNotification with the database time zone forced away from UTC for the call.
 */
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class NotificationTests
    {
        private const string N = "api/v1/Notification/";
        private readonly ApiFixture _api;

        public NotificationTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Appends query, which must start with "?" when given, to GetNotifications.
        /// </summary>
        private static async Task<JToken> Get(HttpClient client, string query = "") => JToken.Parse(await client.GetStringAsync(N + "GetNotifications" + query));

        /// <summary>
        /// Newest matching row id for the user and subject; IFNULL turns the NULL from MAX over no
        /// rows into 0.
        /// </summary>
        private async Task<int> Row(int user, string subject) =>
            Convert.ToInt32(await _api.Sql("SELECT IFNULL(MAX(id), 0) FROM User_Notifications WHERE user_id = @u AND subject = @s", ("@u", user), ("@s", subject)));

        [Fact]
        public async Task AddNotifications_gives_each_matched_user_a_row_listed_by_page_state_and_date()
        {
            var admin = await _api.SignIn();
            var (loc, dep) = await ScopeData.Place(_api);
            var a = await ScopeData.User(_api, loc, dep);
            var b = await ScopeData.User(_api, loc, dep);
            var c = await ScopeData.User(_api, loc, await ScopeData.Department(_api, loc));
            string tag = Guid.NewGuid().ToString();
            // The endpoint's reply body is a JSON boolean telling whether any row was added.
            async Task<bool> Add(object body) => (bool)JToken.Parse(await (await admin.PostAsJsonAsync(N + "addNotifications", body)).Content.ReadAsStringAsync());

            // Department dep reaches a and b but not c, who sits in another department of the same
            // location.
            Assert.True(await Add(new { departments = dep.ToString(), subject = tag, date = "2031-07-01" }));
            Assert.True(await Add(new { locations = loc.ToString(), users = a.id.ToString(), user_status = "1", subject = tag + "2", date = "2031-07-10" }));
            // An id with no user adds nothing and returns false.
            Assert.False(await Add(new { users = int.MaxValue.ToString(), subject = tag }));
            Assert.NotEqual(0, await Row(b.id, tag));
            Assert.Equal(0, await Row(c.id, tag));

            var user = await _api.SignIn(a.email);
            var page = await Get(user, "?pageSize=1");
            // pageSize=1 returns one row while total_records still counts both; the newer 10 July
            // one comes first.
            Assert.Equal(2, (int)page["total_records"]);
            Assert.Equal(tag + "2", (string)page["notifications"].Single()["subject"]);
            // A 5–10 July window keeps only the second notification.
            Assert.Equal(tag + "2", (string)(await Get(user, "?_date_from=2031-07-05&_date_to=2031-07-10"))["notifications"].Single()["subject"]);
            Assert.Equal(2, (int)(await Get(user, "?readUnread=unread"))["total_records"]);
        }

        [Fact]
        public async Task Mark_and_delete_change_only_the_users_own_rows()
        {
            var admin = await _api.SignIn();
            var (loc, dep) = await ScopeData.Place(_api);
            var a = await ScopeData.User(_api, loc, dep);
            var b = await ScopeData.User(_api, loc, dep);
            string tag = Guid.NewGuid().ToString();
            // a gets tag and tag2, b gets tag.
            await admin.PostAsJsonAsync(N + "addNotifications", new { users = $"{a.id},{b.id}", subject = tag });
            await admin.PostAsJsonAsync(N + "addNotifications", new { users = $"{a.id}", subject = tag + "2" });
            int mine = await Row(a.id, tag), mine2 = await Row(a.id, tag + "2"), theirs = await Row(b.id, tag);
            var user = await _api.SignIn(a.email);

            (await user.PutAsJsonAsync(N + "markAsRead", new[] { mine, theirs })).EnsureSuccessStatusCode();
            var read = await Get(user, "?readUnread=read");
            Assert.Equal(mine, (int)read["notifications"].Single()["id"]);
            // mine2 is the only unread row left.
            Assert.Equal(1, (int)read["unread_count"]);
            (await user.PutAsync(N + "markAllAsRead", null)).EnsureSuccessStatusCode();
            Assert.Equal(0, (int)(await Get(user))["unread_count"]);
            (await user.SendAsync(new HttpRequestMessage(HttpMethod.Delete, N + "deleteNotifications") { Content = JsonContent.Create(new[] { mine, theirs }) })).EnsureSuccessStatusCode();
            // Only mine2 remains; b's id in the same list was ignored.
            Assert.Equal(mine2, (int)(await Get(user))["notifications"].Single()["id"]);
            // b's row has is_read and is_deleted both still 0.
            Assert.Equal(0, Convert.ToInt32(await _api.Sql("SELECT is_read + is_deleted FROM User_Notifications WHERE id = @i", ("@i", theirs))));
        }

        [Fact]
        public async Task GetRequestNotification_counts_requests_waiting_on_the_user_and_near_birthdays()
        {
            var (loc, dep) = await ScopeData.Place(_api);
            // The approver's role has Department access.
            var approver = await ScopeData.User(_api, loc, dep, "Department");
            var mate = await ScopeData.User(_api, loc, dep, dob: DateTime.Today.AddYears(-30).AddDays(2));
            var stranger = await ScopeData.User(_api, loc, await ScopeData.Department(_api, loc), dob: DateTime.Today.AddYears(-30).AddDays(20));
            // Edit: mate pending 1, the other department's pending and mate's rejected excluded.
            // Flex and evaluation approvals are pending at the approver, over time at mate, giving
            // counts 1 and 1 against 0.
            await ScopeData.Insert(_api, "INSERT INTO Edit_Time_Requests (user_id, status) VALUES (@m, 'Pending'), (@s, 'Pending'), (@m, 'Rejected'); " +
                "INSERT INTO Time_Off_Requests (user_id, status) VALUES (@m, 'Pending'); INSERT INTO Late_Time_Requests (user_id, status) VALUES (@m, 'Pending'); " +
                "INSERT INTO Flex_Time_Requests (user_id, status) VALUES (@m, 'Pending'); " +
                "INSERT INTO Flex_Time_Request_Approvals (flex_time_request_id, user_id, status, is_pending) VALUES (LAST_INSERT_ID(), @a, 'Pending', 1); " +
                "INSERT INTO Over_Time_Requests (user_id, status) VALUES (@m, 'Pending'); " +
                "INSERT INTO Over_Time_Request_Approvals (over_time_request_id, user_id, status, is_pending) VALUES (LAST_INSERT_ID(), @m, 'Pending', 1); " +
                "INSERT INTO Evaluation_Requests (user_id, status) VALUES (@m, 'Pending'); " +
                "INSERT INTO Evaluation_Request_Approvals (evaluation_request_id, user_id, status, is_pending) VALUES (LAST_INSERT_ID(), @a, 'Pending', 1)",
                ("@m", mate.id), ("@s", stranger.id), ("@a", approver.id));

            // The request's session runs in UTC whatever the server's zone: a server zone a day off UTC moves CURDATE out of the window.
            bool late = DateTime.UtcNow.Hour >= 11;
            // The birthday sits on today's UTC date in the late case, or 7 days ahead otherwise.
            var today = await ScopeData.User(_api, loc, dep, dob: DateTime.UtcNow.Date.AddYears(-30).AddDays(late ? 0 : 7));
            var client = await _api.SignIn(approver.email);
            // The current global zone is saved so it can be put back afterwards.
            var zone = await _api.Sql("SELECT @@global.time_zone");
            // At 12:00 UTC a +13:00 zone reads 01:00 the next day; at 10:00 UTC a -12:00 zone
            // reads 22:00 the day before. So the zone's date always differs from the UTC date.
            await _api.Sql($"SET GLOBAL time_zone = '{(late ? "+13:00" : "-12:00")}'");
            JToken reply;
            try
            {
                reply = JToken.Parse(await client.GetStringAsync("api/v1/Miscellaneous/GetRequestNotification"));
            }
            finally
            {
                // Restored in finally so a failed call still leaves the global zone as it was.
                await _api.Sql("SET GLOBAL time_zone = @z", ("@z", zone));
            }
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 1, 0 }, new[] { "edit_time", "flex_time", "over_time", "time_off", "evaluations", "late_time", "other" }.Select(k => (int)reply[k + "_count"]));
            // upcomingBirthDay is itself a JSON string and is parsed a second time.
            var birthdays = JObject.Parse((string)reply["upcomingBirthDay"])["users"].Select(u => (int)u["user_id"]).ToList();
            Assert.Contains(mate.id, birthdays);
            Assert.Contains(today.id, birthdays);
            // Excluded: 20 days out and in another department.
            Assert.DoesNotContain(stranger.id, birthdays);
        }
    }
}
