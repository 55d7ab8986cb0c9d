using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class NotificationTests
    {
        private readonly ApiFixture _api;

        public NotificationTests(ApiFixture api)
        {
            _api = api;
        }

        private static async Task<JToken> Get(HttpClient client, string url) => JToken.Parse(await client.GetStringAsync(url));

        private async Task<int> Row(int user, string subject) =>
            Convert.ToInt32(await _api.Sql("SELECT id FROM User_Notifications WHERE user_id = @u AND subject = @s", ("@u", user), ("@s", subject)));

        [Fact]
        public async Task AddNotifications_gives_each_matched_user_a_row_listed_by_page_state_and_date()
        {
            var admin = await _api.SignIn();
            int loc = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc), other = await ScopeData.Department(_api, loc);
            var a = await ScopeData.User(_api, loc, dep);
            var b = await ScopeData.User(_api, loc, dep);
            var c = await ScopeData.User(_api, loc, other);
            string tag = Guid.NewGuid().ToString();
            async Task<bool> Add(object body) => (bool)JToken.Parse(await (await admin.PostAsJsonAsync("api/v1/Notification/addNotifications", body)).Content.ReadAsStringAsync());

            Assert.True(await Add(new { departments = dep.ToString(), subject = tag, type = "info", description = "d", date = "2031-07-01" }));
            Assert.True(await Add(new { locations = loc.ToString(), users = a.id.ToString(), user_status = "1", subject = tag + " 2", type = "info", date = "2031-07-10" }));
            Assert.False(await Add(new { users = int.MaxValue.ToString(), subject = tag }));
            Assert.Equal(2L, await _api.Sql("SELECT COUNT(*) FROM User_Notifications WHERE subject = @s", ("@s", tag)));
            Assert.Equal(0, await Row(c.id, tag));

            var user = await _api.SignIn(a.email);
            var all = await Get(user, "api/v1/Notification/GetNotifications?pageSize=1");
            Assert.Equal(2, (int)all["total_records"]);
            Assert.Equal(tag + " 2", (string)all["notifications"].Single()["subject"]);
            var late = await Get(user, "api/v1/Notification/GetNotifications?_date_from=2031-07-05&_date_to=2031-07-10");
            Assert.Equal(tag + " 2", (string)late["notifications"].Single()["subject"]);
            Assert.Equal(2, (int)(await Get(user, "api/v1/Notification/GetNotifications?readUnread=unread"))["total_records"]);
            Assert.Equal(0, (int)(await Get(user, "api/v1/Notification/GetNotifications?readUnread=read"))["total_records"]);
        }

        [Fact]
        public async Task Mark_and_delete_change_only_the_users_own_rows()
        {
            var admin = await _api.SignIn();
            int loc = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc);
            var a = await ScopeData.User(_api, loc, dep);
            var b = await ScopeData.User(_api, loc, dep);
            string tag = Guid.NewGuid().ToString();
            await admin.PostAsJsonAsync("api/v1/Notification/addNotifications", new { users = $"{a.id},{b.id}", subject = tag });
            await admin.PostAsJsonAsync("api/v1/Notification/addNotifications", new { users = $"{a.id}", subject = tag + " 2" });
            int mine = await Row(a.id, tag), mine2 = await Row(a.id, tag + " 2"), theirs = await Row(b.id, tag);
            var user = await _api.SignIn(a.email);

            (await user.PutAsJsonAsync("api/v1/Notification/markAsRead", new[] { mine, theirs })).EnsureSuccessStatusCode();
            var read = await Get(user, "api/v1/Notification/GetNotifications?readUnread=read");
            Assert.Equal(mine, (int)read["notifications"].Single()["id"]);
            Assert.Equal(1, (int)read["unread_count"]);
            (await user.PutAsync("api/v1/Notification/markAllAsRead", null)).EnsureSuccessStatusCode();
            Assert.Equal(0, (int)(await Get(user, "api/v1/Notification/GetNotifications"))["unread_count"]);
            (await user.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/v1/Notification/deleteNotifications") { Content = JsonContent.Create(new[] { mine, theirs }) })).EnsureSuccessStatusCode();
            Assert.Equal(mine2, (int)(await Get(user, "api/v1/Notification/GetNotifications"))["notifications"].Single()["id"]);

            Assert.Equal(false, await _api.Sql("SELECT is_read FROM User_Notifications WHERE id = @i", ("@i", theirs)));
            Assert.Equal(false, await _api.Sql("SELECT is_deleted FROM User_Notifications WHERE id = @i", ("@i", theirs)));
        }

        [Fact]
        public async Task GetRequestNotification_counts_requests_waiting_on_the_user_and_near_birthdays()
        {
            int loc = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc), other = await ScopeData.Department(_api, loc);
            var approver = await ScopeData.User(_api, loc, dep, "Department");
            var mate = await ScopeData.User(_api, loc, dep, dob: DateTime.Today.AddYears(-30).AddDays(2));
            var stranger = await ScopeData.User(_api, loc, other, dob: DateTime.Today.AddYears(-30).AddDays(20));
            string R(string table, string cols, string vals) => $"INSERT INTO {table} (user_id, {cols}) VALUES (@m, {vals}), (@s, {vals})";
            await ScopeData.Insert(_api, R("Edit_Time_Requests", "date, status", "'2031-01-01', 'Pending'") + "; " + R("Edit_Time_Requests", "date, status", "'2031-01-01', 'Rejected'") + "; " +
                R("Time_Off_Requests", "date_from, status", "'2031-01-01', 'Pending'") + "; " + R("Late_Time_Requests", "date, status", "'2031-01-01', 'Pending'"),
                ("@m", mate.id), ("@s", stranger.id));
            int flex = await ScopeData.Insert(_api, "INSERT INTO Flex_Time_Requests (user_id, date, status) VALUES (@m, '2031-01-01', 'Pending')", ("@m", mate.id));
            await ScopeData.Insert(_api, "INSERT INTO Flex_Time_Request_Approvals (flex_time_request_id, user_id, status, is_pending) VALUES (@f, @a, 'Pending', 1), (@f, @m, 'Pending', 1)", ("@f", flex), ("@a", approver.id), ("@m", mate.id));
            int done = await ScopeData.Insert(_api, "INSERT INTO Flex_Time_Requests (user_id, date, status) VALUES (@m, '2031-01-01', 'Approved')", ("@m", mate.id));
            await ScopeData.Insert(_api, "INSERT INTO Flex_Time_Request_Approvals (flex_time_request_id, user_id, status, is_pending) VALUES (@f, @a, 'Approved', 0)", ("@f", done), ("@a", approver.id));
            int ot = await ScopeData.Insert(_api, "INSERT INTO Over_Time_Requests (user_id, date, status) VALUES (@m, '2031-01-01', 'Pending')", ("@m", mate.id));
            await ScopeData.Insert(_api, "INSERT INTO Over_Time_Request_Approvals (over_time_request_id, user_id, status, is_pending) VALUES (@o, @m, 'Pending', 1)", ("@o", ot), ("@m", mate.id));
            int ev = await ScopeData.Insert(_api, "INSERT INTO Evaluation_Requests (user_id, evaluation_date, status, tenant_id) VALUES (@m, '2031-01-01', 'Pending', 1)", ("@m", mate.id));
            await ScopeData.Insert(_api, "INSERT INTO Evaluation_Request_Approvals (evaluation_request_id, user_id, status, is_pending, tenant_id) VALUES (@e, @a, 'Pending', 1, 1)", ("@e", ev), ("@a", approver.id));

            var reply = await Get(await _api.SignIn(approver.email), "api/v1/Miscellaneous/GetRequestNotification");
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 1, 0 }, new[] { "edit_time_count", "flex_time_count", "over_time_count", "time_off_count", "evaluations_count", "late_time_count", "other_count" }.Select(k => (int)reply[k]));
            var birthdays = JObject.Parse((string)reply["upcomingBirthDay"])["users"].Select(u => (int)u["user_id"]).ToList();
            Assert.Contains(mate.id, birthdays);
            Assert.DoesNotContain(stranger.id, birthdays);
        }
    }
}
