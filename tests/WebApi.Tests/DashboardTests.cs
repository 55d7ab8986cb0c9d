/*
 * Dashboard endpoint tests on the shared api fixture. The first seeds a location with 24 pst and
 * 40 pvt hours and requests spread over statuses, dates and a deleted flag. It then checks GetMe's
 * balances and per-type approved, pending and rejected counts for March 2031. The second checks
 * that team members are the caller's department colleagues, that details for someone outside the
 * department are refused, and what an admin sees for a colleague.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class DashboardTests
    {
        private readonly ApiFixture _api;

        public DashboardTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public async Task GetMe_gives_balances_from_location_and_leave_and_request_counts_in_range()
        {
            // Place fixes pst_cf at 2, which is the carryover expected below.
            var (loc, dep) = await ScopeData.Place(_api, pst: 24, pvt: 40);
            var user = await ScopeData.User(_api, loc, dep);
            // The two leave type ids are held in session variables @p and @v for the later inserts
            // in the same batch.
            await ScopeData.Insert(_api, "INSERT INTO Time_Off_Types (name) VALUES ('PST test'); SET @p = LAST_INSERT_ID(); INSERT INTO Time_Off_Types (name) VALUES ('PVT test'); SET @v = LAST_INSERT_ID(); " +
                "INSERT INTO Time_Off_Requests (user_id, time_off_type_id, date_from, hours, status) VALUES " +
                "(@u, @v, '2031-03-03', 8, 'Approved'), (@u, @p, '2031-03-04', 4, 'Approved'), (@u, @v, '2031-03-05', 8, 'Pending'), (@u, @v, '2031-03-06', 8, 'Rejected'), (@u, @v, '2030-03-03', 8, 'Approved'); " +
                "INSERT INTO Late_Time_Requests (user_id, date, status) VALUES (@u, '2031-03-01', 'Approved'), (@u, '2031-03-31 18:00', 'Pending'), (@u, '2031-04-01', 'Approved'); " +
                "INSERT INTO Edit_Time_Requests (user_id, date, status) VALUES (@u, '2031-03-02', 'Rejected'); " +
                "INSERT INTO Flex_Time_Requests (user_id, date, status, is_deleted) VALUES (@u, '2031-03-02', 'Pending', 0), (@u, '2031-03-02', 'Pending', 1); " +
                "INSERT INTO Over_Time_Requests (user_id, date, status) VALUES (@u, '2031-03-02', 'Approved')", ("@u", user.id));

            var me = JObject.Parse(await (await _api.SignIn(user.email)).GetStringAsync("api/v1/Dashboard/GetMe?startDate=2031-03-01&endDate=2031-03-31"));
            Assert.Equal("Self", (string)me["access_level"]);
            var keys = new[] { "pst_allowed", "pst_carryover", "pst_taken", "pst_available", "pvt_allowed", "pvt_taken", "pvt_available" };
            // pst: 24 allowed, 2 carryover, 4 taken (the approved 4 March row), 22 available = 24
            // + 2 - 4. pvt: 40 allowed, 8 taken, since only the approved 3 March 2031 row counts
            // (pending, rejected and 2030 rows do not), leaving 32. Casting through double accepts
            // values sent with a fractional part.
            Assert.Equal(new[] { 24, 2, 4, 22, 40, 8, 32 }, keys.Select(k => (int)(double)me["balanceTime"][k]));
            var counts = new[] { "lateTimeRequest", "editTimeRequest", "flexTimeRequest", "overTimeRequest", "timeOffRequest" }
                .Select(r => $"{me[r]["approved_count"]}{me[r]["pending_count"]}{me[r]["rejected_count"]}");
            // Each string is approved, pending and rejected counts joined. Late "110": 1 March
            // approved and 31 March 18:00 pending count, so the end date covers its whole day,
            // while 1 April falls outside. Flex "010": the deleted pending row is excluded. Time
            // off "211": two approved, one pending, one rejected, with the 2030 row excluded.
            Assert.Equal(new[] { "110", "001", "010", "100", "211" }, counts);
        }

        [Fact]
        public async Task Team_members_are_the_users_colleagues_and_member_details_are_their_dashboard_row()
        {
            var (loc, dep) = await ScopeData.Place(_api);
            var user = await ScopeData.User(_api, loc, dep);
            var mate = await ScopeData.User(_api, loc, dep);
            // Same location but a new department, so not a colleague.
            var stranger = await ScopeData.User(_api, loc, await ScopeData.Department(_api, loc));
            await ScopeData.Insert(_api, "INSERT INTO Over_Time_Requests (user_id, date, status) VALUES (@u, '2031-03-02', 'Pending')", ("@u", mate.id));

            var client = await _api.SignIn(user.email);
            var team = JArray.Parse(await client.GetStringAsync("api/v1/Dashboard/GetTeamMembers"));
            // The list holds only mate: neither the caller nor the other-department user.
            Assert.Equal(mate.id, (int)team.Single()["user_id"]);
            // The query parameter is spelled endTime as the endpoint expects here.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"api/v1/Dashboard/GetMemberDetails?startDate=2031-03-01&endTime=2031-03-31&userId={stranger.id}")).StatusCode);

            // SignIn() with no email gives the admin client.
            var member = JObject.Parse(await (await _api.SignIn()).GetStringAsync($"api/v1/Dashboard/GetMemberDetails?startDate=2031-03-01&endTime=2031-03-31&userId={mate.id}"));
            Assert.Equal(mate.email, (string)member["user_name"]);
            Assert.Equal(1, (int)member["otr_pending_count"]);
        }
    }
}
