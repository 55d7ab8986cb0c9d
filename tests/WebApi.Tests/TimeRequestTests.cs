/*
 * Integration tests for approval flows, flex-time and over-time requests, and edit-time
 * categories. Ctx runs Create once per test run and caches its Task, so every test shares the same
 * roles, users, two-step Role flow and signed-in clients held in static fields. Each test takes
 * fresh dates from Day, which keeps requests on different dates and avoids "Already" refusals
 * between tests. Rid and Ap find request and approval ids by user and date in SQL, and Decide uses
 * them to act on the API as a given approver. Expected worked minutes follow from the Attendance
 * rows that Set writes before each request.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    // A requester with a two-step Role flow (Lead, then Head) for flex and over time, and one with no flow.
    [Collection("api")]
    public class TimeRequestTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so the one-time setup lives in a static
        /// Task.
        /// </summary>
        private static Task _setup;
        /// <summary>
        /// The start date is up to 3000 days after 5 January 2004, so repeated runs against one
        /// database are unlikely to reuse dates.
        /// </summary>
        private static DateTime _day = new DateTime(2004, 1, 5).AddDays(new Random().Next(0, 3000));
        private readonly ApiFixture _api;
        /// <summary>
        /// The solo user shares the requester's role but has no flow assigned.
        /// </summary>
        private static int _req, _lead, _head, _solo, _flow;
        private static HttpClient _admin, _r, _l, _h, _s;

        public TimeRequestTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Each call moves one day forward and returns the new date.
        /// </summary>
        private static DateTime Day() => _day = _day.AddDays(1);

        private Task<object> Q(string sql, params (string, object)[] p) => _api.Sql(sql, p);

        /// <summary>
        /// ??= stores the Task on first use, and every later test awaits that same Task. If setup
        /// failed, every later test sees the same exception.
        /// </summary>
        private Task Ctx() => _setup ??= Create(_api);

        private static async Task Create(ApiFixture api)
        {
            // A throwaway instance gives the static setup access to Q.
            var t = new TimeRequestTests(api);
            _admin = await api.SignIn();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Inserts a role with the given precedence. It then copies Permissions rows 14 and 15
            // into Role_Permissions for module 5, with read set and the given access level.
            async Task<int> Role(int precedence, string level)
            {
                var id = Convert.ToInt32(await t.Q("INSERT INTO Roles (name, precedence, role_type, tenant_id) VALUES (@n, @p, 'user', 1); SELECT LAST_INSERT_ID();", ("@n", "role" + tag + precedence), ("@p", precedence)));
                await t.Q("INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, access_level, tenant_id) SELECT @r, 5, id, 1, @l, 1 FROM Permissions WHERE id IN (14, 15)", ("@r", id), ("@l", level));
                return id;
            }
            // Every user gets a 09:00 schedule start with a daily limit of 8. Approved requests
            // later create check-ins at 09:00, and trims bring days to 480 minutes, which is 8 ×
            // 60.
            async Task<int> User(string name, int role)
            {
                var id = await api.AddUser(name + tag + "@example.com", role, 1);
                await t.Q("INSERT INTO Schedules (user_id, company_id, schedule_start_time, schedule_daily_limit, schedule_min_hrs) VALUES (@u, 1, '09:00', 8, '04:00:00')", ("@u", id));
                return id;
            }
            // The employee role gets access level "Self", while lead and head get "All".
            int emp = await Role(1000, "Self"), lead = await Role(1001, "All"), head = await Role(1002, "All");
            _req = await User("req", emp); _lead = await User("lead", lead); _head = await User("head", head); _solo = await User("solo", emp);
            // Step 1 belongs to the lead role and step 2 to the head role, in ChronologicalOrder.
            // A request therefore waits at the lead before the head sees it.
            var flow = await _admin.PostAsJsonAsync("api/v1/ApprovalFlow", new { name = "Two step " + tag, type = "Role", flow_type = "ChronologicalOrder", steps = new[] { new { role_id = lead, sort_id = 1 }, new { role_id = head, sort_id = 2 } } });
            _flow = (int)JObject.Parse(await flow.Content.ReadAsStringAsync())["id"];
            // Only the requester is given this flow, for both flex and over time.
            await t.Q("UPDATE Users SET flex_time_request_workflow_id = @f, over_time_request_workflow_id = @f WHERE user_id = @u", ("@f", _flow), ("@u", _req));
            _r = await api.SignIn("req" + tag + "@example.com");
            _l = await api.SignIn("lead" + tag + "@example.com");
            _h = await api.SignIn("head" + tag + "@example.com");
            _s = await api.SignIn("solo" + tag + "@example.com");
        }

        private Task<object> Set(int user, DateTime date, int minutes) => Q("INSERT INTO Attendance (user_id, date, daily_limit, total_worked_min) VALUES (@u, @d, 8, @m)", ("@u", user), ("@d", date), ("@m", minutes));

        private Task<object> Worked(int user, DateTime date) => Q("SELECT total_worked_min FROM Attendance WHERE user_id = @u AND date = @d", ("@u", user), ("@d", date));

        private Task<object> Rid(string kind, int user, DateTime date) => Q($"SELECT id FROM {kind}_Time_Requests WHERE user_id = @u AND date = @d", ("@u", user), ("@d", date));

        /// <summary>
        /// Lower-casing kind gives the foreign key column, flex_time_request_id or
        /// over_time_request_id. The join picks the approval row of one approver for the request on
        /// that date.
        /// </summary>
        private Task<object> Ap(string kind, int approver, DateTime date) => Q($"SELECT a.id FROM {kind}_Time_Request_Approvals a JOIN {kind}_Time_Requests r ON r.id = a.{kind.ToLower()}_time_request_id WHERE a.user_id = @a AND r.date = @d", ("@a", approver), ("@d", date));

        /// <summary>
        /// A single make-up compensation is sent. Its minutes equal the request's minutes unless
        /// makeupMinutes is positive; a mismatching value is used to provoke the "Not Equal"
        /// refusal.
        /// </summary>
        private static Task<HttpResponseMessage> Flex(HttpClient c, string type, int minutes, DateTime date, DateTime makeup, string makeupType, int makeupMinutes = 0)
        {
            return c.PostAsJsonAsync("api/v1/FlexTime", new { type, reason = "flex", minutes, date, MakeUpCompensations = new[] { new { minutes = makeupMinutes > 0 ? makeupMinutes : minutes, date = makeup, compensations_type = makeupType } } });
        }

        /// <summary>
        /// hours is sent as a timestamp, date plus the given hours, and the server derives minutes
        /// from it. For example, Ot(date, 2) is listed with 120 minutes.
        /// </summary>
        private static Task<HttpResponseMessage> Ot(HttpClient c, DateTime date, int hours) => c.PostAsJsonAsync("api/v1/OverTime", new { date, hours = date.AddHours(hours), reason = "ot" });

        private static async Task Ok(Task<HttpResponseMessage> r) => (await r).EnsureSuccessStatusCode();

        private static Task<HttpResponseMessage> Put(HttpClient c, string url) => c.PutAsync(url, null);

        /// <summary>
        /// action picks the single or bulk endpoint. In the bulk case, the one approval id is sent
        /// as the ids value. The reason is always "no", which rejection tests read back as
        /// reject_reason.
        /// </summary>
        private async Task<HttpResponseMessage> Decide(HttpClient c, string kind, int approver, DateTime date, string status, string action = "ApproveOrReject?id")
        {
            return await Put(c, $"api/v1/{kind}Time/{action}={await Ap(kind, approver, date)}&status={status}&reason=no");
        }

        private static async Task<string> Text(Task<HttpResponseMessage> r) => await (await r).Content.ReadAsStringAsync();

        private static async Task<string> Refused(Task<HttpResponseMessage> r)
        {
            // The same completed task is awaited again in Text, which returns the same response.
            Assert.Equal(HttpStatusCode.BadRequest, (await r).StatusCode);
            return await Text(r);
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so a refused call fails the test here.
        /// </summary>
        private static async Task<JToken> Json(HttpClient c, string url) => JToken.Parse(await c.GetStringAsync(url));

        [Fact]
        public async Task ApprovalFlow_jobs()
        {
            await Ctx();
            // A user in company 2, which should never show up in this tenant's listings.
            int other = await _api.AddUser(Guid.NewGuid() + "@example.com", 1, null, ("company_key", 2));
            var list = await Json(_admin, "api/v1/ApprovalFlow?pageSize=100&queryString=Two step");
            Assert.Contains(list["flows"], f => (int)f["id"] == _flow);
            Assert.Contains(list["users"], u => (int)u["id"] == _req);
            Assert.DoesNotContain(list["users"], u => (int)u["id"] == other);
            // A tenant-2 flow is assigned to the other user. GetAssignedUsers finds nothing for it
            // here, and archive or delete with alternates is refused with 400. The SQL check shows
            // the assignment unchanged.
            int foreign = Convert.ToInt32(await Q("INSERT INTO Approval_Workflows (name, tenant_id) VALUES ('F', 2); SELECT LAST_INSERT_ID()"));
            await Q("UPDATE Users SET over_time_request_workflow_id = @f WHERE user_id = @u", ("@f", foreign), ("@u", other));
            Assert.Empty(JArray.Parse(await Text(_admin.PostAsJsonAsync("api/v1/ApprovalFlow/GetAssignedUsers", new { approval_flow_id = foreign }))));
            var alt = new[] { new { user_id = other, alt_approval_flow_id = _flow } };
            Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsJsonAsync("api/v1/ApprovalFlow/ArchiveApprovalFlow", new { approval_flow_id = foreign, alt_ids = alt })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _admin.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/v1/ApprovalFlow/DeleteApprovalFlow") { Content = JsonContent.Create(new { approval_flow_id = foreign, alt_ids = alt }) })).StatusCode);
            Assert.Equal(foreign, await Q("SELECT over_time_request_workflow_id FROM Users WHERE user_id = @u", ("@u", other)));
            var created = JObject.Parse(await Text(_admin.PostAsJsonAsync("api/v1/ApprovalFlow", new { name = "U" + Guid.NewGuid(), type = "User", steps = new[] { new { user_id = _lead, sort_id = 1 } } })));
            int id = (int)created["id"];
            // PUT replaces the name and the whole step list. The read below returns the steps in
            // sort order, head then lead.
            await Ok(_admin.PutAsJsonAsync("api/v1/ApprovalFlow", new { id, name = "Replaced", type = "User", steps = new[] { new { user_id = _head, sort_id = 1 }, new { user_id = _lead, sort_id = 2 } } }));
            var one = await Json(_admin, $"api/v1/ApprovalFlow/{id}");
            Assert.Equal("Replaced", (string)one["name"]);
            Assert.Equal(new[] { _head, _lead }, one["steps"].Select(s => (int)s["user_id"]));

            Task<object> LeadFlow() => Q("SELECT over_time_request_workflow_id FROM Users WHERE user_id = @u", ("@u", _lead));
            // Putting the lead on this flow makes him its only assigned user.
            await Q("UPDATE Users SET over_time_request_workflow_id = @f WHERE user_id = @u", ("@f", id), ("@u", _lead));
            Assert.Equal(_lead, (int)JArray.Parse(await Text(_admin.PostAsJsonAsync("api/v1/ApprovalFlow/GetAssignedUsers", new { approval_flow_id = id }))).Single()["user_id"]);
            var spare = (int)JObject.Parse(await Text(_admin.PostAsJsonAsync("api/v1/ApprovalFlow", new { name = "S" + Guid.NewGuid(), type = "Role", steps = new object[0] })))["id"];
            // Archiving with a tenant-2 flow as the alternate is refused. With the spare flow it
            // succeeds, moves the lead to spare, and hides the archived flow from the name search.
            Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsJsonAsync("api/v1/ApprovalFlow/ArchiveApprovalFlow", new { approval_flow_id = id, alt_ids = new[] { new { user_id = _lead, alt_approval_flow_id = foreign } } })).StatusCode);
            await Ok(_admin.PostAsJsonAsync("api/v1/ApprovalFlow/ArchiveApprovalFlow", new { approval_flow_id = id, alt_ids = new[] { new { user_id = _lead, alt_approval_flow_id = spare } } }));
            Assert.Equal(spare, await LeadFlow());
            Assert.Empty((await Json(_admin, "api/v1/ApprovalFlow?queryString=Replaced"))["flows"]);
            // Deleting spare moves the lead back to the archived flow id, so an archived flow can
            // still receive users.
            var del = new HttpRequestMessage(HttpMethod.Delete, "api/v1/ApprovalFlow/DeleteApprovalFlow") { Content = JsonContent.Create(new { approval_flow_id = spare, alt_ids = new[] { new { user_id = _lead, alt_approval_flow_id = id } } }) };
            await Ok(_admin.SendAsync(del));
            // The query-string delete answers 404 when the alternate is the tenant-2 flow, and the
            // lead keeps his flow. With spare as the alternate, the lead is moved there.
            Assert.Equal(HttpStatusCode.NotFound, (await _admin.DeleteAsync($"api/v1/ApprovalFlow?templateId={id}&alternateId={foreign}")).StatusCode);
            Assert.Equal(id, await LeadFlow());
            await Ok(_admin.DeleteAsync($"api/v1/ApprovalFlow?templateId={id}&alternateId={spare}"));
            Assert.Equal(spare, await LeadFlow());
        }

        [Fact]
        public async Task FlexTime_two_step_approval_then_attendance_at_the_limit()
        {
            await Ctx();
            DateTime day = Day(), makeup = Day();
            // Worked minutes before the request: 540 on the day and 420 on the make-up day.
            await Set(_req, day, 540);
            await Set(_req, makeup, 420);
            await Ok(Flex(_r, "LateStart", 60, day, makeup, "After"));
            // The requester has requests from many tests, so this one is picked out by date.
            var own = (await Json(_r, "api/v1/FlexTime?status=Pending&pageSize=100"))["data"].Single(d => (DateTime)d["date"] == day);
            Assert.Equal(_lead, (int)own["pending_at"]);
            // The head sees nothing pending until the lead has approved step 1.
            Assert.Equal(0, (int)(await Json(_h, "api/v1/FlexTime/PendingAtManagement?status=Pending"))["total_records"]);
            await Ok(Decide(_l, "Flex", _lead, day, "Approved"));
            var atHead = (await Json(_h, "api/v1/FlexTime/PendingAtManagement?status=Pending"))["data"].Single();
            Assert.Equal(_head, (int)atHead["pending_at"]);
            await Ok(Put(_h, $"api/v1/FlexTime/ApproveOrReject?id={(int)atHead["approval_id"]}&status=Approved"));
            Assert.Equal("Approved", (string)(await Json(_r, "api/v1/FlexTime?status=Approved&pageSize=100"))["data"].Single(d => (DateTime)d["date"] == day)["status"]);
            // After both approvals, 60 minutes are taken off the day (540 to 480) and added to the
            // make-up day (420 to 480).
            Assert.Equal(480, await Worked(_req, day));
            Assert.Equal(480, await Worked(_req, makeup));
        }

        [Fact]
        public async Task FlexTime_rejections_trim_and_bulk_approval_checks_in()
        {
            await Ctx();
            DateTime day = Day(), makeup = Day(), forced = Day(), extra = Day();
            await Set(_req, day, 500);
            await Set(_req, makeup, 510);
            await Flex(_r, "ExtendedShift", 20, day, makeup, "EarlyLeave");
            await Decide(_l, "Flex", _lead, day, "Approved");
            await Decide(_h, "Flex", _head, day, "Rejected");
            // A head rejection after the lead's approval leaves both days at 480: 500 and 510 are
            // each cut back.
            Assert.Equal(480, await Worked(_req, day));
            Assert.Equal(480, await Worked(_req, makeup));

            await Set(_req, forced, 540);
            await Flex(_r, "EarlyLeave", 30, forced, Day(), "Before");
            // Only the request id comes from SQL, because ForceReject takes it directly. The day
            // then drops from 540 to 480.
            await Ok(_l.PostAsJsonAsync("api/v1/FlexTime/ForceReject", new { id = await Rid("Flex", _req, forced), reason = "forced" }));
            Assert.Equal(480, await Worked(_req, forced));

            await Flex(_r, "ExtendedShift", 90, extra, Day(), "LateStart");
            await Decide(_l, "Flex", _lead, extra, "Approved", "BulkApproveOrReject?ids");
            await Decide(_h, "Flex", _head, extra, "Approved", "BulkApproveOrReject?ids");
            // The day had no Attendance row. Bulk approval in both steps records 90 minutes and a
            // check-in of 5400 seconds (90 × 60) starting at 09:00, the schedule start.
            Assert.Equal(90, await Worked(_req, extra));
            Assert.Equal(5400L, await Q("SELECT checkin_end - checkin_start FROM Checkins WHERE user_id = @u AND date_start = @d", ("@u", _req), ("@d", extra.AddHours(9))));
        }

        [Fact]
        public async Task FlexTime_refusals_put_and_delete()
        {
            await Ctx();
            DateTime first = Day(), holiday = Day(), last = Day(), day = Day(), elsewhere = Day();
            // The event spans first to last, so the middle date holiday is refused.
            await Q("INSERT INTO Calendar_Events (title, start_date, end_date) VALUES ('Flex holiday', @f, @l)", ("@f", first), ("@l", last));
            Assert.Contains("holiday", await Refused(Flex(_r, "LateStart", 30, holiday, Day(), "After")));
            // An event tied to location 0 does not block the requester's date.
            await Q("INSERT INTO Calendar_Events (title, start_date, end_date) VALUES ('Elsewhere', @d, @d); INSERT INTO Calendar_Event_ByLocation (calendar_event_id, location_id) VALUES (LAST_INSERT_ID(), 0)", ("@d", elsewhere));
            Assert.DoesNotContain("holiday", await Text(Flex(_r, "LateStart", 30, elsewhere, Day(), "After")));
            // Make-up minutes of 20 against a 30-minute request are refused as "Not Equal".
            Assert.Contains("Not Equal", await Refused(Flex(_r, "LateStart", 30, day, Day(), "After", 20)));
            await Flex(_r, "LateStart", 30, day, Day(), "After");
            // A second request of another type on a date that already has one is refused with
            // "Already".
            Assert.Contains("Already", await Refused(Flex(_r, "EarlyLeave", 30, day, Day(), "After")));

            var id = await Rid("Flex", _req, day);
            var body = new { type = "EarlyLeave", minutes = 300, date = day, MakeUpCompensations = new[] { new { minutes = 300, date = Day() } } };
            // 300 minutes make the update fail with 500. The same body with 45 minutes succeeds,
            // and an EarlyLeave of 45 is stored as -45.
            Assert.Equal(HttpStatusCode.InternalServerError, (await _r.PutAsJsonAsync($"api/v1/FlexTime?id={id}", body)).StatusCode);
            await Ok(_r.PutAsJsonAsync($"api/v1/FlexTime?id={id}", body with { minutes = 45, MakeUpCompensations = new[] { new { minutes = 45, date = Day() } } }));
            Assert.Equal(-45, await Q("SELECT minutes FROM Flex_Time_Requests WHERE id = @i", ("@i", id)));
            await Decide(_l, "Flex", _lead, day, "Approved");
            // Once the lead has approved step 1, the update answers 204.
            Assert.Equal(HttpStatusCode.NoContent, (await _r.PutAsJsonAsync($"api/v1/FlexTime?id={id}", body)).StatusCode);
            await Ok(_r.DeleteAsync($"api/v1/FlexTime?id={id}"));
            Assert.DoesNotContain((await Json(_r, "api/v1/FlexTime?status=Pending&pageSize=100"))["data"], d => (DateTime)d["date"] == day);
            // After the delete, the same date takes a new request without the "Already" refusal.
            Assert.DoesNotContain("Already", await Text(Flex(_r, "LateStart", 30, day, Day(), "After")));
        }

        [Fact]
        public async Task Others_requests_and_locked_days_are_refused()
        {
            await Ctx();
            DateTime flex = Day(), ot = Day(), locked = Day();
            await Flex(_r, "LateStart", 30, flex, Day(), "After");
            await Ot(_r, ot, 1);
            object f = await Rid("Flex", _req, flex), o = await Rid("Over", _req, ot);
            var body = new { type = "EarlyLeave", minutes = 30, date = flex, MakeUpCompensations = new[] { new { minutes = 30, date = Day() } } };
            // The solo user gets 404 when editing or deleting the requester's requests, and 403 on
            // force-reject.
            Assert.Equal(HttpStatusCode.NotFound, (await _s.PutAsJsonAsync($"api/v1/FlexTime?id={f}", body)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _s.PutAsJsonAsync($"api/v1/OverTime?id={o}", new { date = ot, hours = ot })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _s.DeleteAsync($"api/v1/FlexTime?id={f}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _s.DeleteAsync($"api/v1/OverTime?id={o}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await _s.PostAsJsonAsync("api/v1/FlexTime/ForceReject", new { id = f, reason = "x" })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await _s.PostAsJsonAsync("api/v1/OverTime/ForceReject", new { id = o, reason = "x" })).StatusCode);
            // One CONCAT per table reads back user, deleted flag and status. It shows both
            // requests untouched after the refused calls.
            Assert.Equal($"{_req}0Pending {_req}0Pending", await Q("SELECT CONCAT(f.user_id, f.is_deleted, f.status, ' ', o.user_id, o.is_deleted, o.status) FROM Flex_Time_Requests f, Over_Time_Requests o WHERE f.id = @f AND o.id = @o", ("@f", f), ("@o", o)));
            await Ok(_admin.PostAsJsonAsync("api/v1/OverTime/ForceReject", new { id = o, reason = "x" }));
            Assert.Equal("Rejected", await Q("SELECT status FROM Over_Time_Requests WHERE id = @o", ("@o", o)));

            // Over time on a date inside the user's payroll lock is refused with 400.
            await Q("INSERT INTO Payroll_Lock (user_id, date_from, date_to) VALUES (@u, @d, @d)", ("@u", _req), ("@d", locked));
            Assert.Equal(HttpStatusCode.BadRequest, (await Ot(_r, locked, 1)).StatusCode);
        }

        [Fact]
        public async Task Requests_of_a_user_without_schedule_use_the_location()
        {
            await Ctx();
            var name = Guid.NewGuid() + "@example.com";
            // This user has no Schedules row; both flows are set through extra user columns.
            int u = await _api.AddUser(name, 2, 1, ("flex_time_request_workflow_id", _flow), ("over_time_request_workflow_id", _flow));
            var c = await _api.SignIn(name);
            DateTime flex = Day(), ot = Day(), rejected = Day();
            await Flex(c, "ExtendedShift", 60, flex, Day(), "LateStart");
            await Ot(c, ot, 1);
            foreach (var (kind, day, action) in new[] { ("Flex", flex, "ApproveOrReject?id"), ("Over", ot, "BulkApproveOrReject?ids") })
            {
                await Decide(_l, kind, _lead, day, "Approved", action);
                await Ok(Decide(_h, kind, _head, day, "Approved", action));
                Assert.Equal("Approved", await Q($"SELECT status FROM {kind}_Time_Requests WHERE user_id = @u AND date = @d", ("@u", u), ("@d", day)));
                // Each approval still adds exactly one check-in starting at 09:00 on the request
                // date.
                Assert.Equal(1L, await Q("SELECT COUNT(*) FROM Checkins WHERE user_id = @u AND date_start = @d", ("@u", u), ("@d", day.AddHours(9))));
            }
            await Set(u, rejected, 500);
            await Flex(c, "LateStart", 30, rejected, Day(), "After");
            await Decide(_l, "Flex", _lead, rejected, "Rejected");
            // A lead rejection at step 1 cuts 500 back to 480.
            Assert.Equal(480, await Worked(u, rejected));
        }

        [Fact]
        public async Task No_flow_approves_at_once()
        {
            await Ctx();
            DateTime day = Day(), makeup = Day();
            await Set(_solo, day, 540);
            await Set(_solo, makeup, 400);
            // With no flow, the request takes effect at once.
            await Flex(_s, "LateStart", 30, day, makeup, "After");
            // The numbers asserted: 540 becomes 450, which is 480 less the 30 minutes, and the
            // make-up day goes from 400 to 430.
            Assert.Equal(450, await Worked(_solo, day));
            Assert.Equal(430, await Worked(_solo, makeup));
            await Ot(_s, Day(), 1);
            // Over time without a flow is listed as Approved straight away.
            Assert.Equal(1, (int)(await Json(_s, "api/v1/OverTime?status=Approved"))["total_records"]);
        }

        [Fact]
        public async Task OverTime_two_step_approval_raises_and_rejection_trims()
        {
            await Ctx();
            DateTime up = Day(), down = Day();
            await Set(_req, up, 300);
            await Set(_req, down, 540);
            await Ok(Ot(_r, up, 2));
            await Ot(_r, down, 2);
            // A second over-time request on the same date is refused with "Already".
            Assert.Contains("Already", await Refused(Ot(_r, up, 1)));
            var pending = (await Json(_l, "api/v1/OverTime/PendingAtManagement?_departments=1&_location=1&_users=" + _req))["data"];
            // Two hours requested appear as 120 minutes in the lead's pending list.
            Assert.Contains(pending, p => (DateTime)p["date"] == up && (int)p["minutes"] == 120 && (int)p["user_id"] == _req);
            await Decide(_l, "Over", _lead, up, "Approved");
            await Decide(_h, "Over", _head, up, "Approved");
            // 300 plus the approved 120 minutes gives 420.
            Assert.Equal(420, await Worked(_req, up));
            await Decide(_l, "Over", _lead, down, "Rejected");
            // A lead rejection cuts 540 back to 480, and the reject_reason "no" sent by Decide is
            // stored.
            Assert.Equal(480, await Worked(_req, down));
            Assert.Equal("no", (string)(await Json(_r, "api/v1/OverTime?status=Rejected&pageSize=100"))["data"].Single(d => (DateTime)d["date"] == down)["reject_reason"]);
        }

        [Fact]
        public async Task OverTime_holidays_bulk_put_delete_force_reject()
        {
            await Ctx();
            DateTime byDept = Day(), byLocation = Day(), bulk = Day(), rejected = Day(), forced = Day();
            await Q("INSERT INTO Calendar_Events (title, start_date, end_date) VALUES ('OT holiday', @d, @d); INSERT INTO Calendar_Event_Apply (calendar_event_id, dept_id) VALUES (LAST_INSERT_ID(), 1);"
                + "INSERT INTO Calendar_Events (title, start_date, end_date) VALUES ('OT holiday', @l, @l); INSERT INTO Calendar_Event_ByLocation (calendar_event_id, location_id) VALUES (LAST_INSERT_ID(), 1)", ("@d", byDept), ("@l", byLocation));
            // One holiday is tied to department 1 and the other to location 1. Over time is
            // refused on both dates.
            Assert.Equal(HttpStatusCode.BadRequest, (await Ot(_r, byDept, 1)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Ot(_r, byLocation, 1)).StatusCode);

            await Ot(_r, bulk, 2);
            await Decide(_l, "Over", _lead, bulk, "Approved", "BulkApproveOrReject?ids");
            await Decide(_h, "Over", _head, bulk, "Approved", "BulkApproveOrReject?ids");
            // The date had no attendance, so approving 2 hours records 120 minutes.
            Assert.Equal(120, await Worked(_req, bulk));
            // After approval, the update answers 204.
            Assert.Equal(HttpStatusCode.NoContent, (await _r.PutAsJsonAsync($"api/v1/OverTime?id={await Rid("Over", _req, bulk)}", new { date = bulk, hours = bulk })).StatusCode);
            await Set(_req, rejected, 540);
            await Ot(_r, rejected, 1);
            await Decide(_l, "Over", _lead, rejected, "Rejected", "BulkApproveOrReject?ids");
            Assert.Equal(480, await Worked(_req, rejected));
            Assert.Equal("no", await Q("SELECT reject_reason FROM Over_Time_Requests WHERE user_id = @u AND date = @d", ("@u", _req), ("@d", rejected)));

            await Set(_req, forced, 540);
            await Ot(_r, forced, 1);
            var id = await Rid("Over", _req, forced);
            await Ok(_r.PutAsJsonAsync($"api/v1/OverTime?id={id}", new { date = forced, hours = forced.AddMinutes(90) }));
            // hours 90 minutes after the date is stored as 90 minutes.
            Assert.Equal(90, await Q("SELECT minutes FROM Over_Time_Requests WHERE id = @i", ("@i", id)));
            await Ok(_h.PostAsJsonAsync("api/v1/OverTime/ForceReject", new { id, reason = "forced" }));
            // The head can force-reject it, which cuts 540 back to 480. The requester may still
            // delete it afterwards, and it then leaves the Rejected listing.
            Assert.Equal(480, await Worked(_req, forced));
            await Ok(_r.DeleteAsync($"api/v1/OverTime?id={id}"));
            Assert.Equal(0, (int)(await Json(_r, "api/v1/OverTime?status=Rejected&_date_from=" + forced.ToString("yyyy-MM-dd")))["total_records"]);
        }

        [Fact]
        public async Task EditTimeCategories_jobs()
        {
            await Ctx();
            // Local Create shadows the static setup method and returns the raw response text.
            Task<string> Create(int parent, string name) => Text(_admin.PostAsync($"api/v1/EditTimeCategories/CreateEditTimeCategory?parentId={parent}&categoryName={name}", null));
            var top = (int)JObject.Parse(await Create(0, "Meetings"))["id"];
            var child = (int)JObject.Parse(await Create(top, "Client"))["id"];
            var grandchild = (int)JObject.Parse(await Create(child, "Onsite"))["id"];
            // A parent id that does not exist gives the text "SOMETHING WENT WRONG" with status
            // 400.
            Assert.Equal("SOMETHING WENT WRONG", await Create(int.MaxValue, "Orphan"));
            Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsync($"api/v1/EditTimeCategories/CreateEditTimeCategory?parentId={int.MaxValue}&categoryName=Orphan", null)).StatusCode);
            await Ok(Put(_admin, $"api/v1/EditTimeCategories/UpdateEditTimeCategory?id={child}&categoryName=Clients"));
            var list = await Json(_admin, "api/v1/EditTimeCategories/GetListOfCategories");
            Assert.Contains(list, c => (int)c["id"] == child && (int)c["parent_id"] == top && (string)c["name"] == "Clients");
            Assert.Contains("DELETED", await Text(_admin.DeleteAsync($"api/v1/EditTimeCategories/EditTimeDelete?id={child}")));
            list = await Json(_admin, "api/v1/EditTimeCategories/GetListOfCategories");
            Assert.Contains(list, c => (int)c["id"] == top);
            // Deleting the middle category also removes its child from the list, while the parent
            // stays.
            Assert.DoesNotContain(list, c => (int)c["id"] == child || (int)c["id"] == grandchild);
            Assert.Equal(HttpStatusCode.NotFound, (await _admin.DeleteAsync($"api/v1/EditTimeCategories/EditTimeDelete?id={child}")).StatusCode);
            // The deleted category answers 404 to a second delete and 400 to an update.
            Assert.Equal(HttpStatusCode.BadRequest, (await Put(_admin, $"api/v1/EditTimeCategories/UpdateEditTimeCategory?id={child}&categoryName=Gone")).StatusCode);
        }
    }
}
