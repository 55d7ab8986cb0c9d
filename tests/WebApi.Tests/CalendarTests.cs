using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    // Rows of their own for the calendar, notification and dashboard tests.
    internal static class ScopeData
    {
        public static async Task<int> Insert(ApiFixture api, string sql, params (string, object)[] ps)
        {
            _ = api.Services;
            return Convert.ToInt32(await api.Sql("SET SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'; " + sql + "; SELECT LAST_INSERT_ID()", ps));
        }

        public static Task<int> Location(ApiFixture api, double pst = 0, double pvt = 0) =>
            Insert(api, "INSERT INTO Locations (location_name, company_key, pst_onoff, pst_hrs, pst_cf, pvt_onoff, pvt_hrs) VALUES (@n, 1, 1, @p, 2, 1, @v)",
                ("@n", "Loc " + Guid.NewGuid()), ("@p", pst), ("@v", pvt));

        public static Task<int> Department(ApiFixture api, int location) =>
            Insert(api, "INSERT INTO Departments (department_name, location, company_key) VALUES (@n, @l, 1)", ("@n", "Dep " + Guid.NewGuid()), ("@l", location.ToString()));

        // A signed-in user of a new role with the given access level on every permission.
        public static async Task<(int id, string email)> User(ApiFixture api, int location, int department, string access = "Self", DateTime? dob = null)
        {
            int role = await Insert(api, "INSERT INTO Roles (name, precedence, role_type, tenant_id) VALUES (@n, 1, 'user', 1)", ("@n", "Role " + Guid.NewGuid()));
            await Insert(api, "INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, access_level, tenant_id) SELECT @r, module_id, id, 1, @a, 1 FROM Permissions", ("@r", role), ("@a", access));
            string email = Guid.NewGuid() + "@example.com";
            int id = await Insert(api, "INSERT INTO Users (user_name, user_email, user_password, current_password_algo, rand_id, status, company_key, role_id, user_location, user_dob) " +
                "SELECT @e, @e, user_password, 'bcrypt', 'r4nd1d', 1, 1, @r, @l, @d FROM Users WHERE user_id = 1", ("@e", email), ("@r", role), ("@l", location.ToString()), ("@d", dob));
            await Insert(api, "INSERT INTO User_Departments (uid, depid) VALUES (@u, @d)", ("@u", id), ("@d", department));
            return (id, email);
        }
    }

    [Collection("api")]
    public class CalendarTests
    {
        private readonly ApiFixture _api;

        public CalendarTests(ApiFixture api)
        {
            _api = api;
        }

        private async Task<int> PostEvent(HttpClient admin, string title, string day, int[] deps, int[] locs)
        {
            var body = new { title, description = "t", start_date = day, end_date = day, type = "holiday", is_paid = true,
                CalendarEventApply = deps.Select(d => new { dept_id = d }), CalendarEventByLocation = locs.Select(l => new { location_id = l }) };
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("api/v1/Calendar", body)).StatusCode);
            return Convert.ToInt32(await _api.Sql("SELECT id FROM Calendar_Events WHERE title = @t", ("@t", title)));
        }

        private static async Task<List<string>> Titles(HttpClient client) =>
            JArray.Parse(await client.GetStringAsync("api/v1/Calendar?startDate=2031-05-01&endDate=2031-05-31")).Select(e => (string)e["title"]).ToList();

        [Fact]
        public async Task Events_reach_users_by_department_or_location_and_follow_put_and_delete()
        {
            var admin = await _api.SignIn();
            int loc = await ScopeData.Location(_api), other = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc), otherDep = await ScopeData.Department(_api, other);
            var user = await _api.SignIn((await ScopeData.User(_api, loc, dep)).email);
            string tag = Guid.NewGuid().ToString("N");
            await PostEvent(admin, "dep " + tag, "2031-05-02", new[] { dep }, new int[0]);
            await PostEvent(admin, "loc " + tag, "2031-05-03", new int[0], new[] { loc });
            await PostEvent(admin, "both " + tag, "2031-05-04", new[] { otherDep }, new[] { loc });
            int foreign = await PostEvent(admin, "other " + tag, "2031-05-05", new[] { otherDep }, new[] { other });

            Assert.Subset(new HashSet<string>(await Titles(admin)), new HashSet<string> { "dep " + tag, "loc " + tag, "both " + tag, "other " + tag });
            Assert.Equal(new[] { "dep " + tag, "loc " + tag, "both " + tag }, (await Titles(user)).Where(t => t.EndsWith(tag)));

            var put = new { title = "moved " + tag, description = "t", start_date = "2031-05-06", end_date = "2031-05-06", type = "holiday",
                CalendarEventApply = new object[0], CalendarEventByLocation = new[] { new { location_id = loc } } };
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"api/v1/Calendar?id={foreign}", put)).StatusCode);
            Assert.Contains("moved " + tag, await Titles(user));

            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"api/v1/Calendar?id={foreign}")).StatusCode);
            Assert.DoesNotContain("moved " + tag, await Titles(user));
            Assert.DoesNotContain("moved " + tag, await Titles(admin));
            Assert.Equal(true, await _api.Sql("SELECT is_deleted FROM Calendar_Events WHERE id = @i", ("@i", foreign)));
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/v1/Calendar?id={foreign}")).StatusCode);
        }

        [Fact]
        public async Task LocationDepartments_nests_departments_under_their_location()
        {
            int loc = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc);
            var list = JArray.Parse(await (await _api.SignIn()).GetStringAsync("api/v1/Calendar/LocationDepartments"));
            var node = list.Single(l => (string)l["key"] == "p " + loc);
            Assert.Equal(dep, (int)node["children"].Single()["value"]);
        }

        [Fact]
        public async Task GetDepartments_and_GetUserData_show_the_department_users_and_their_days()
        {
            int loc = await ScopeData.Location(_api);
            int dep = await ScopeData.Department(_api, loc);
            var (id, email) = await ScopeData.User(_api, loc, dep);
            var (mate, _) = await ScopeData.User(_api, loc, dep);
            await ScopeData.Insert(_api, "INSERT INTO Attendance (user_id, date, daily_limit, total_worked_min, is_deleted) VALUES (@u, '2031-06-02', 8, 400, 0)", ("@u", id));
            await ScopeData.Insert(_api, "INSERT INTO Checkins (user_id, date_start, date_end, is_break, is_deleted) VALUES (@u, '2031-06-03 09:00', '2031-06-03 10:30', 0, 0), (@u, '2031-06-03 10:30', '2031-06-03 10:45', 1, 0)", ("@u", id));
            int type = await ScopeData.Insert(_api, "INSERT INTO Time_Off_Types (name) VALUES ('Leave test')");
            await ScopeData.Insert(_api, "INSERT INTO Time_Off_Requests (user_id, time_off_type_id, date_from, date_to, hours, status) VALUES (@u, @t, '2031-06-04', '2031-06-04', 8, 'Approved'), (@u, @t, '2031-06-05', '2031-06-05', 8, 'Pending')", ("@u", id), ("@t", type));
            var admin = await _api.SignIn();
            await PostEvent(admin, "day " + Guid.NewGuid(), "2031-06-05", new[] { dep }, new int[0]);
            var user = await _api.SignIn(email);

            var deps = JArray.Parse(await user.GetStringAsync("api/v1/Calendar/GetDepartments"));
            Assert.Equal(new[] { id, mate }.OrderBy(i => i), deps.Single()["users"].Select(u => (int)u["user_id"]).OrderBy(i => i));

            var summary = JArray.Parse(await user.GetStringAsync($"api/v1/Calendar/GetUserData?startDate=2031-06-02&endDate=2031-06-05&departmentId={dep}&_users={id}"));
            var days = summary.Single()["days"];
            Assert.Equal(4, days.Count());
            Assert.Equal(400, (int)days[0]["worked_min"]);
            Assert.Equal(90, (int)days[1]["worked_min"]);
            Assert.Equal(15, (int)days[1]["break_min"]);
            Assert.Equal("Leave test", (string)days[2]["leave"]["type"]);
            Assert.Equal(JTokenType.Null, days[3]["leave"].Type);
            Assert.NotEqual(JTokenType.Null, days[3]["holiday"].Type);
        }
    }
}
