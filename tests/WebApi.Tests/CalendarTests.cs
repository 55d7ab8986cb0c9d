/*
 * Integration tests for the calendar endpoints, run on the shared fixture of the "api" collection.
 * ScopeData seeds a location with one department, plus users who each get their own role with read
 * on every Permissions row at a chosen access level; the new ids come back through LAST_INSERT_ID.
 * The first test posts events scoped by department or location as admin and reads them back as an
 * ordinary user. Each test tags its titles with a fresh GUID and filters on that tag, so rows from
 * other tests leave the counts unchanged. The second test seeds work, break, leave and holiday
 * days, then checks the department tree, the colleague list and per-day user data.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    internal static class ScopeData
    {
        /// <summary>
        /// Appends SELECT LAST_INSERT_ID() so the scalar returned is the id made by the last insert
        /// in the batch; in a multi-insert batch that is the final statement's id. api.Services is
        /// read and discarded before the query, so its getter runs before any SQL is sent.
        /// </summary>
        public static async Task<int> Insert(ApiFixture api, string sql, params (string, object)[] ps)
        {
            _ = api.Services;
            return Convert.ToInt32(await api.Sql(sql + "; SELECT LAST_INSERT_ID()", ps));
        }

        /// <summary>
        /// Creates a company 1 location with pst and pvt switched on, pst_cf fixed at 2 and hour
        /// allowances pst and pvt, then one department inside it. UUID() gives each call a distinct
        /// name.
        /// </summary>
        public static async Task<(int loc, int dep)> Place(ApiFixture api, double pst = 0, double pvt = 0)
        {
            int loc = await Insert(api, "INSERT INTO Locations (location_name, company_key, pst_onoff, pst_hrs, pst_cf, pvt_onoff, pvt_hrs) VALUES (UUID(), 1, 1, @p, 2, 1, @v)", ("@p", pst), ("@v", pvt));
            return (loc, await Department(api, loc));
        }

        /// <summary>
        /// Also used alone to make a second department in an existing location, so a user can share
        /// a location but not a department.
        /// </summary>
        public static Task<int> Department(ApiFixture api, int loc) =>
            Insert(api, "INSERT INTO Departments (department_name, location, company_key) VALUES (UUID(), @l, 1)", ("@l", loc));

        /// <summary>
        /// The role takes the email as its name and gets read on every Permissions row at access
        /// (Self by default) for tenant 1. The user joins dep, with user_location set to loc as
        /// text and user_dob set to dob, which may be null.
        /// </summary>
        public static async Task<(int id, string email)> User(ApiFixture api, int loc, int dep, string access = "Self", DateTime? dob = null)
        {
            string email = Guid.NewGuid() + "@example.com";
            int role = await Insert(api, "INSERT INTO Roles (name) VALUES (@e)", ("@e", email));
            // INSERT ... SELECT writes one Role_Permissions row per Permissions row.
            await api.Sql("INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, access_level, tenant_id) SELECT @r, module_id, id, 1, @a, 1 FROM Permissions", ("@r", role), ("@a", access));
            return (await api.AddUser(email, role, dep, ("user_location", loc.ToString()), ("user_dob", dob)), email);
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

        /// <summary>
        /// Creates a paid, single-day holiday through the admin API, scoped to the given department
        /// and location ids (either may be empty). The id is found by title, which only works
        /// because every title carries a unique tag.
        /// </summary>
        private async Task<int> Post(HttpClient admin, string title, string day, int[] deps, int[] locs)
        {
            var body = new { title, start_date = day, end_date = day, type = "holiday", is_paid = true,
                CalendarEventApply = deps.Select(d => new { dept_id = d }), CalendarEventByLocation = locs.Select(l => new { location_id = l }) };
            (await admin.PostAsJsonAsync("api/v1/Calendar", body)).EnsureSuccessStatusCode();
            return Convert.ToInt32(await _api.Sql("SELECT id FROM Calendar_Events WHERE title = @t", ("@t", title)));
        }

        /// <summary>
        /// Reads all events for May 2031 that the client can see and keeps those whose titles end
        /// in tag, in the order the API returns them.
        /// </summary>
        private static async Task<List<string>> Titles(HttpClient client, string tag) =>
            JArray.Parse(await client.GetStringAsync("api/v1/Calendar?startDate=2031-05-01&endDate=2031-05-31")).Select(e => (string)e["title"]).Where(t => t.EndsWith(tag)).ToList();

        [Fact]
        public async Task Events_reach_users_by_department_or_location_and_follow_put_and_delete()
        {
            var admin = await _api.SignIn();
            var (loc, dep) = await ScopeData.Place(_api);
            var (other, otherDep) = await ScopeData.Place(_api);
            var user = await _api.SignIn((await ScopeData.User(_api, loc, dep)).email);
            string tag = Guid.NewGuid().ToString();
            // Scoped only to the user's department.
            await Post(admin, "dep" + tag, "2031-05-02", new[] { dep }, new int[0]);
            int byLocation = await Post(admin, "loc" + tag, "2031-05-03", new int[0], new[] { loc });
            // Confirms that the location scope is stored as a Calendar_Event_ByLocation row.
            Assert.Equal(1L, await _api.Sql("SELECT COUNT(*) FROM Calendar_Event_ByLocation WHERE calendar_event_id = @i AND location_id = @l", ("@i", byLocation), ("@l", loc)));
            // Matches the user's location but names another department. The user-side assertion
            // below expects this event hidden, so a department list that excludes the user wins
            // over a matching location.
            await Post(admin, "both" + tag, "2031-05-04", new[] { otherDep }, new[] { loc });
            int id = await Post(admin, "other" + tag, "2031-05-05", new[] { otherDep }, new[] { other });

            // Admin sees all four tagged events.
            Assert.Equal(4, (await Titles(admin, tag)).Count);
            // Expects dep before loc, in line with their dates of 2 and 3 May.
            Assert.Equal(new[] { "dep" + tag, "loc" + tag }, await Titles(user, tag));

            // Moves the "other" event to 6 May and the user's location. The body leaves out
            // is_paid.
            var put = new { title = "moved" + tag, start_date = "2031-05-06", end_date = "2031-05-06", CalendarEventByLocation = new[] { new { location_id = loc } } };
            (await admin.PutAsJsonAsync($"api/v1/Calendar?id={id}", put)).EnsureSuccessStatusCode();
            Assert.Contains("moved" + tag, await Titles(user, tag));
            // is_paid, left out of the PUT body, is expected to be stored as false instead of
            // keeping its earlier true.
            Assert.Equal(false, await _api.Sql("SELECT is_paid FROM Calendar_Events WHERE id = @i", ("@i", id)));

            (await admin.DeleteAsync($"api/v1/Calendar?id={id}")).EnsureSuccessStatusCode();
            // Only dep and loc remain, so the deleted event disappears from the listing.
            Assert.Equal(2, (await Titles(user, tag)).Count);
            // The row still exists with is_deleted set, so the delete is a soft one.
            Assert.Equal(true, await _api.Sql("SELECT is_deleted FROM Calendar_Events WHERE id = @i", ("@i", id)));
            // A second delete of the same id gets 404: deleted events count as absent.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/v1/Calendar?id={id}")).StatusCode);
        }

        [Fact]
        public async Task LocationDepartments_GetDepartments_and_GetUserData_show_departments_users_and_their_days()
        {
            var (loc, dep) = await ScopeData.Place(_api);
            var (id, email) = await ScopeData.User(_api, loc, dep);
            var (mate, _) = await ScopeData.User(_api, loc, dep);
            // Seeds 400 worked minutes on 2 June; on 3 June a 90-minute check-in (09:00 to 10:30)
            // and a 15-minute break; approved 'Leave test' leave on 4 June; a pending request with
            // type 0 on 5 June.
            await ScopeData.Insert(_api, "INSERT INTO Attendance (user_id, date, total_worked_min) VALUES (@u, '2031-06-02', 400); " +
                "INSERT INTO Checkins (user_id, date_start, date_end, is_break) VALUES (@u, '2031-06-03 09:00', '2031-06-03 10:30', 0), (@u, '2031-06-03 10:30', '2031-06-03 10:45', 1); " +
                "INSERT INTO Time_Off_Types (name) VALUES ('Leave test'); " +
                "INSERT INTO Time_Off_Requests (user_id, time_off_type_id, date_from, date_to, status) VALUES (@u, LAST_INSERT_ID(), '2031-06-04', '2031-06-04', 'Approved'), (@u, 0, '2031-06-05', '2031-06-05', 'Pending')", ("@u", id));
            // Admin adds a department holiday on 5 June, the same day as the pending request.
            await Post(await _api.SignIn(), "day" + Guid.NewGuid(), "2031-06-05", new[] { dep }, new int[0]);
            var user = await _api.SignIn(email);
            var tree = JArray.Parse(await user.GetStringAsync("api/v1/Calendar/LocationDepartments"));
            // The tree node keyed "p " plus the location id has a single child whose value is the
            // department.
            Assert.Equal(dep, (int)tree.Single(l => (string)l["key"] == "p " + loc)["children"].Single()["value"]);

            var deps = JArray.Parse(await user.GetStringAsync("api/v1/Calendar/GetDepartments"));
            // Sorting makes the comparison order-free; id is below mate because mate was inserted
            // later.
            Assert.Equal(new[] { id, mate }, deps.Single()["users"].Select(u => (int)u["user_id"]).OrderBy(i => i));
            string loner = Guid.NewGuid() + "@example.com";
            await _api.AddUser(loner, 2);
            // A user created with only an email and role 2 gets an empty department list.
            Assert.Empty(JArray.Parse(await (await _api.SignIn(loner)).GetStringAsync("api/v1/Calendar/GetDepartments")));

            var days = JArray.Parse(await user.GetStringAsync($"api/v1/Calendar/GetUserData?startDate=2031-06-02&endDate=2031-06-05&departmentId={dep}&_users={id}")).Single()["days"];
            // Days run 2 to 5 June: 400 from Attendance, 90 from the non-break check-in, and 0 on
            // the leave and holiday days.
            Assert.Equal(new[] { 400, 90, 0, 0 }, days.Select(d => (int)d["worked_min"]));
            Assert.Equal(15, (int)days[1]["break_min"]);
            Assert.Equal("Leave test", (string)days[2]["leave"]["type"]);
            // The pending request on 5 June is not reported as leave, while the holiday on that
            // day is present.
            Assert.Equal(JTokenType.Null, days[3]["leave"].Type);
            Assert.NotEqual(JTokenType.Null, days[3]["holiday"].Type);
        }
    }
}
