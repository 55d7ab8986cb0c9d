/*
 * Integration tests for payroll: periods and pay figures, drafts, reminders, locking of paid rows,
 * voiding of history, updates to payroll settings, and mailing a payroll file. Each test builds
 * its own location, with an overtime multiplier of 1.5, and department through Place, and users
 * with a schedule and a Payroll row through Person. It then seeds attendance, overtime and
 * time-off rows in SQL and reads results from api/v1/Payroll. Expected figures follow from the
 * seeded rows, using July 2019, which starts on a Monday. The mail test runs an in-process SMTP
 * server whose Inbox store hands the received message back to the test.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using Newtonsoft.Json.Linq;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class PayrollTests
    {
        private readonly ApiFixture _api;
        private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        /// <summary>
        /// Per-instance tag appended to names and emails, so each test's rows are told apart.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

        public PayrollTests(ApiFixture api)
        {
            _api = api;
            // Reads Server and discards the value, so any setup that getter performs happens
            // before a test runs.
            _ = api.Server;
        }

        private async Task<int> Sql(string sql, params (string, object)[] p)
        {
            // A null result becomes 0 through the ?? fallback before conversion.
            return Convert.ToInt32(await _api.Sql(sql, p) ?? 0);
        }

        private async Task<(int loc, int dep)> Place()
        {
            // overtime_payrate 1.5 is the multiplier behind the 30-an-hour overtime rate of a
            // 20-an-hour user.
            int loc = await Sql("INSERT INTO Locations (location_name, company_key, overtime_payrate) VALUES (@n, 1, 1.5); SELECT LAST_INSERT_ID();", ("@n", "Pay " + _tag));
            int dep = await Sql("INSERT INTO Departments (department_name, location, company_key) VALUES (@n, @l, 1); SELECT LAST_INSERT_ID();", ("@n", "Pay " + _tag), ("@l", loc.ToString()));
            return (loc, dep);
        }

        /// <summary>
        /// Creates a user with a daily schedule limit of 8 and one active USD Payroll row holding
        /// the given period, type, salary, hourly rate and allowance.
        /// </summary>
        private async Task<int> Person((int loc, int dep) at, string name, string category, string period, string type, double salary, double rate, int allowance)
        {
            int id = await _api.AddUser(name + _tag + "@example.com", 2, at.dep, ("user_name", name + " " + _tag), ("user_location", at.loc.ToString()), ("department_id", at.dep), ("user_category", category));
            await Sql("INSERT INTO Schedules (user_id, schedule_daily_limit) VALUES (@u, 8); INSERT INTO Payroll (user_id, company_id, payroll_period, payroll_type, payroll_currency, total_salary, payroll_rate, payroll_allownce, payroll_status) VALUES (@u, 1, @p, @t, 'USD', @s, @r, @a, 'Active');",
                ("@u", id), ("@d", at.dep), ("@p", period), ("@t", type), ("@s", salary), ("@r", rate), ("@a", allowance));
            return id;
        }

        /// <summary>
        /// Attendance rows always carry a daily limit of 8, so a shorter day counts as partial
        /// hours.
        /// </summary>
        private Task<int> Worked(int user, string date, int minutes) => Sql("INSERT INTO Attendance (user_id, date, daily_limit, total_worked_min) VALUES (@u, @d, 8, @m)", ("@u", user), ("@d", date), ("@m", minutes));

        /// <summary>
        /// modified_date is written as the approval time. The lock test sets it five minutes ahead
        /// so the approval lands after the payment.
        /// </summary>
        private Task<int> OverTime(int user, string date, int minutes, string status, DateTime? approved = null) => Sql("INSERT INTO Over_Time_Requests (user_id, date, minutes, status, created_date, modified_date) VALUES (@u, @d, @m, @s, NOW(), @a)", ("@u", user), ("@d", date), ("@m", minutes), ("@s", status), ("@a", approved));

        /// <summary>
        /// Any payroll response that isn't a JSON array is thrown with its text, so a failing test
        /// shows the server's message.
        /// </summary>
        private static async Task<JArray> Get(HttpClient client, string query)
        {
            var text = await client.GetStringAsync("api/v1/Payroll" + query);
            return text.StartsWith("[") ? JArray.Parse(text) : throw new Exception(text);
        }

        /// <summary>
        /// Picks the user's row in the period that starts on the given day; First throws if there
        /// is none.
        /// </summary>
        private static JObject Row(JArray periods, string start, int user) => (JObject)periods.Where(p => Day(p["periodStart"]) == start).SelectMany(p => p["users"]).First(u => (int)u["userId"] == user);

        /// <summary>
        /// Reads several numeric fields at once so they can be compared in one assertion.
        /// </summary>
        private static double[] D(JToken row, params string[] keys) => keys.Select(k => (double)row[k]).ToArray();

        private static string Day(JToken date) => ((DateTime)date).ToString("yyyy-MM-dd");

        [Fact]
        public async Task Payroll_pays_fixed_and_hourly_exempt_and_non_exempt_users_per_period_and_reminders_delete_once()
        {
            var at = await Place();
            // fixedExempt earns 4400 twice a month with a 200 allowance, hourly earns 20 an hour
            // with 100, and fixedMonthly is non-exempt on 3680 a month.
            int fixedExempt = await Person(at, "Fixa", "Exempt", "Twice A Month", "Fixed Rate", 4400, 0, 200);
            int hourly = await Person(at, "Hana", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 100);
            int fixedMonthly = await Person(at, "Mona", "Non-Exempt", "Monthly", "Fixed Rate", 3680, 0, 0);
            // fixedExempt works 8h on Mon 1 Jul and 5h on Sat 6 Jul, hourly works 10h and 6h on 1
            // and 2 Jul, and fixedMonthly works 7h on 16 Jul.
            foreach (var (u, day, min) in new[] { (fixedExempt, "01", 480), (fixedExempt, "06", 300), (hourly, "01", 600), (hourly, "02", 360), (fixedMonthly, "16", 420) })
            {
                await Worked(u, "2019-07-" + day, min);
            }
            // hourly has 2h of overtime approved on 1 Jul and 1h pending on 3 Jul; fixedMonthly
            // has 1.5h approved on 16 Jul.
            await OverTime(hourly, "2019-07-01", 120, "Approved");
            await OverTime(hourly, "2019-07-03", 60, "Pending");
            await OverTime(fixedMonthly, "2019-07-16", 90, "Approved");
            // LAST_INSERT_ID gives the first of the two new types, so pvt is PVT and pvt+1 is
            // Sick. hourly takes 16 PVT hours; fixedMonthly has 8 approved Sick hours on 18 Jul
            // and a rejected day on 19 Jul.
            int pvt = await Sql("INSERT INTO Time_Off_Types (name) VALUES ('PVT'), ('Sick'); SELECT LAST_INSERT_ID();");
            await Sql("INSERT INTO Time_Off_Requests (user_id, time_off_type_id, date_from, date_to, hours, status) VALUES (@h, @pvt, '2019-07-08', '2019-07-09', 16, 'Approved'), (@m, @sick, '2019-07-18', '2019-07-18', 8, 'Approved'), (@m, @sick, '2019-07-19', '2019-07-19', 8, 'Rejected')",
                ("@h", hourly), ("@m", fixedMonthly), ("@pvt", pvt), ("@sick", pvt + 1));
            // The admin adds a paid holiday on 17 Jul for the department, two drafts for hourly's
            // first half and a reminder for fixedMonthly.
            var client = await _api.SignIn();
            (await client.PostAsJsonAsync("api/v1/Calendar", new { title = "Payroll " + _tag, description = "", start_date = "2019-07-17", end_date = "2019-07-17", type = "Holiday", is_paid = true, CalendarEventApply = new[] { new { dept_id = at.dep } } })).EnsureSuccessStatusCode();
            // The draft is saved twice for the same user and dates. One Payroll_Draft row remains,
            // carrying the later bonus of 75.
            foreach (var bonus in new[] { 50, 75 })
            {
                (await client.PostAsJsonAsync("api/v1/Payroll/SavePayrollDraft", new { user_id = hourly, start_date = "2019-07-01", end_date = "2019-07-15", bonus_adjust = bonus, adjust_note = "bonus " + bonus, reimbursement_amount = 12.5, reimbursement_note = "taxi" })).EnsureSuccessStatusCode();
            }
            (await client.PostAsJsonAsync("api/v1/Payroll/AddReminder", new { selectedUsers = new[] { fixedMonthly }, notes = "check bank " + _tag, date = "2019-07-20" })).EnsureSuccessStatusCode();

            var periods = await Get(client, $"?_date_from=2019-07-01&_date_to=2019-07-31&_location={at.loc}");
            // Without _date_to, both the payroll and history endpoints answer 500, and the body
            // carries no exception text.
            foreach (var path in new[] { "", "/history" })
            {
                var failed = await client.GetAsync($"api/v1/Payroll{path}?_date_from=2019-07-01");
                Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
                Assert.DoesNotContain("Exception", await failed.Content.ReadAsStringAsync());
            }

            // Twice-a-month users get 1–15 and 16–31, and the monthly user gets 1–31, giving three
            // periods.
            Assert.Equal(new[] { "2019-07-01/2019-07-15", "2019-07-01/2019-07-31", "2019-07-16/2019-07-31" }, periods.Select(p => Day(p["periodStart"]) + "/" + Day(p["periodEnd"])).OrderBy(x => x));
            // For 1–15 Jul: 11 weekdays × 8 = 88 hours, and half the salary, 2200, over 88 gives
            // 25 an hour. The 5 Saturday hours add 125, giving regular pay 2325; allowance 200/2 =
            // 100; total 2425; absent 88 − 8 = 80.
            var f = Row(periods, "2019-07-01", fixedExempt);
            Assert.Equal(new[] { 88.0, 8.0, 5.0, 25.0 }, D(f, "payperiod_working_hours", "regular_hours", "fixed_user_regular_overtime", "hourly_payrate"));
            Assert.Equal(new[] { 2325.0, 100.0, 2425.0, 80.0 }, D(f, "regular_pay", "allowance", "total_payment", "absent_hrs"));
            // The approved 2h come off the 10h day, so regular hours are 8 + 6 = 14, and the 6h
            // day is 2 short of 8. The total is 710 = 14×20 + 2×30 + 16×20 + 100/2, so bonus and
            // reimbursement are reported but not added.
            var h = Row(periods, "2019-07-01", hourly);
            Assert.Equal(new[] { 14.0, 2.0, 2.0, 16.0, 30.0 }, D(h, "regular_hours", "partial_hrs", "overtime_hours", "pvt_leaves", "overtime_payrate"));
            Assert.Equal((75.0, "bonus 75", 12.5, 1, 710.0), ((double)h["bonus_adj"], (string)h["bonus_adj_notes"], (double)h["reimbursements_amount"], (int)h["pending_requests_count"], (double)h["total_payment"]));
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Payroll_Draft WHERE user_id = @u", ("@u", hourly)));
            // The paid holiday on 17 Jul gives hourly 8 holiday hours in the second half.
            Assert.Equal(8.0, (double)Row(periods, "2019-07-16", hourly)["holidays"]);
            // The month has 23 weekdays × 8 = 184 hours, and 3680/184 = 20 an hour. The approved
            // Sick day counts as 8 PST hours and the rejected one doesn't. The total is 505 = 7×20
            // + 1.5×30 + 8×20 + 8×20.
            var m = Row(periods, "2019-07-01", fixedMonthly);
            Assert.Equal(new[] { 184.0, 7.0, 1.5, 8.0, 8.0, 20.0 }, D(m, "payperiod_working_hours", "regular_hours", "overtime_hours", "holidays", "pst_leaves", "hourly_payrate"));
            Assert.Equal((505.0, "check bank " + _tag), ((double)m["total_payment"], (string)m["reminder_notes"]));
            int reminder = await Sql("SELECT id FROM Payroll_Reminders WHERE user_id = @u", ("@u", fixedMonthly));
            // The reminder can be deleted once; a second delete of the same id returns 400.
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"api/v1/Payroll/DeleteReminder?id={reminder}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"api/v1/Payroll/DeleteReminder?id={reminder}")).StatusCode);
        }

        [Fact]
        public async Task Paid_rows_are_locked_listed_in_history_voided_once_and_late_hours_go_to_the_next_payroll()
        {
            var at = await Place();
            int user = await Person(at, "Lock", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 0);
            await Worked(user, "2019-07-01", 480);
            var client = await _api.SignIn();
            // The row from the 1–15 period is sent back as the MarkAsPaid payload, with user,
            // dates and is_paid merged in.
            var row = Row(await Get(client, $"?_date_from=2019-07-01&_date_to=2019-07-15&_users={user}"), "2019-07-01", user);
            row.Merge(JObject.FromObject(new { user_id = user, date_from = "2019-07-01", date_to = "2019-07-15", is_paid = true }));
            (await client.PostAsJsonAsync("api/v1/Payroll/MarkAsPaid", new[] { row.ToObject<Dictionary<string, object>>() })).EnsureSuccessStatusCode();
            // After payment, an overtime approved five minutes from now and another 8h day on 3
            // Jul both fall inside the paid period.
            await OverTime(user, "2019-07-02", 60, "Approved", DateTime.Now.AddMinutes(5));
            await Worked(user, "2019-07-03", 480);

            var next = Row(await Get(client, $"?_date_from=2019-07-16&_date_to=2019-07-31&_users={user}"), "2019-07-16", user);
            // They are carried into the next period: 1h of overtime at 30, and the 8h at 20 = 160
            // as standby.
            Assert.Equal(new[] { 1.0, 8.0, 30.0, 160.0 }, D(next, "previous_payroll_overtime_hours", "previous_payroll_standby_hours", "previous_payroll_overtime_pay", "previous_payroll_standby_pay"));

            async Task<JObject> History() => Row(await Get(client, $"/history?_date_from=2019-07-01&_date_to=2019-07-31&_users={user}"), "2019-07-01", user);
            var history = await History();
            // History keeps the paid figures, 8 hours and 160, without the late hours.
            Assert.Equal((8.0, 160.0, false), ((double)history["regular_hours"], (double)history["total_payment"], (bool)history["is_voided"]));
            var voiding = new { periodStart = "2019-07-01", periodEnd = "2019-07-15", selectedUsers = new[] { user }, reason = "wrong " + _tag };
            // Voiding works once; a repeat returns 400, and history then shows the void and its
            // reason.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/v1/Payroll/VoidHistory", voiding)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/Payroll/VoidHistory", voiding)).StatusCode);
            history = await History();
            Assert.Equal((true, "wrong " + _tag), ((bool)history["is_voided"], (string)history["void_reason"]));
        }

        [Fact]
        public async Task Payroll_settings_are_listed_by_filter_and_updates_logged_and_applied_when_asked()
        {
            var at = await Place();
            int kept = await Person(at, "Kept", "Exempt", "Monthly", "Fixed Rate", 3000, 0, 0);
            int changed = await Person(at, "Changed", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 100);
            var client = await _api.SignIn();
            // For the department, changed is listed before kept, and the allowance comes back as
            // the string "100".
            var list = JArray.Parse(await client.GetStringAsync($"api/v1/Payroll/GetPayRollData?_departments={at.dep}&_user_status=1"));
            Assert.Equal(new[] { changed, kept }, list.Select(u => (int)u["user_id"]));
            Assert.Equal(("Hourly", 20.0, "100"), ((string)list[0]["payroll_type"], (double)list[0]["payroll_rate"], (string)list[0]["payroll_allownce"]));

            // unset has no Payroll row at all.
            int unset = await _api.AddUser("Unset" + _tag + "@example.com", 2, at.dep, ("user_location", at.loc.ToString()));
            // The same new settings go to all three users; update_current_record is true only for
            // changed and unset.
            var update = new[] { (kept, false), (changed, true), (unset, true) }.Select(x => new { user_id = x.Item1, company_id = 1, date = "2019-08-01", payroll_period = "Monthly", payroll_type = "Hourly", payroll_currency = "EUR", total_salary = "0", payroll_rate = 25, payroll_allownce = "150", payroll_status = "Active", notes = "raise", update_current_record = x.Item2 });
            var result = JObject.Parse(await (await client.PostAsJsonAsync("api/v1/Payroll/UpdateUsersPayroll", update)).Content.ReadAsStringAsync());
            Assert.True((bool)result["success"]);
            // kept and changed are each logged with the new values. changed's log keeps its old
            // period and rate.
            Assert.Equal(2, await Sql("SELECT COUNT(*) FROM Log_Payroll_Update WHERE user_id IN (@a, @b) AND new_payroll_currency = 'EUR' AND new_payroll_rate = 25 AND notes = 'raise'", ("@a", kept), ("@b", changed)));
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Log_Payroll_Update WHERE user_id = @u AND old_payroll_period = 'Twice A Month' AND old_payroll_rate = 20", ("@u", changed)));
            // Three rows match: kept stays USD 3000 because its change wasn't applied, while
            // changed and unset are now EUR at 25, and unset gains a row.
            Assert.Equal(3, await Sql("SELECT COUNT(*) FROM Payroll WHERE (user_id = @a AND payroll_currency = 'USD' AND total_salary = 3000) OR (user_id IN (@b, @c) AND payroll_currency = 'EUR' AND payroll_rate = 25)", ("@a", kept), ("@b", changed), ("@c", unset)));

            int other = await _api.AddUser("Other" + _tag + "@example.com", 2, null, ("company_key", 2));
            await Sql("INSERT INTO Payroll (user_id, company_id, payroll_rate) VALUES (@u, 2, 20)", ("@u", other));
            // A company 2 user gets 404 and the malformed salary "5,000x" gets 400. Neither body
            // mentions "format", and other's rate stays 20.
            foreach (var (user, salary, status) in new[] { (other, "0", HttpStatusCode.NotFound), (changed, "5,000x", HttpStatusCode.BadRequest) })
            {
                var refused = await client.PostAsJsonAsync("api/v1/Payroll/UpdateUsersPayroll", new[] { update.First() with { user_id = user, company_id = 2, total_salary = salary, update_current_record = true } });
                Assert.Equal((status, false), (refused.StatusCode, (await refused.Content.ReadAsStringAsync()).Contains("format")));
            }
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Payroll WHERE user_id = @u AND payroll_rate = 20", ("@u", other)));
        }

        /// <summary>
        /// Message store for the test's SMTP server. It parses the first saved message with MimeKit
        /// and hands it out through Received, together with whether the connection was secure and
        /// which user authenticated.
        /// </summary>
        private class Inbox : MessageStore
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
            /// server's save call.
            /// </summary>
            public readonly TaskCompletionSource<(MimeMessage message, bool secure, string user)> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // TrySetResult ignores any message after the first instead of throwing.
                Received.TrySetResult((MimeMessage.Load(new MemoryStream(buffer.ToArray())), context.Pipe.IsSecure, context.Authentication.User));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        [Fact]
        public async Task SendPayrollOnMail_sends_the_file_as_attachment_over_starttls()
        {
            var at = await Place();
            int user = await Person(at, "Mail", "Exempt", "Monthly", "Fixed Rate", 3000, 0, 0);
            // A throwaway self-signed localhost certificate, valid from yesterday until tomorrow,
            // for STARTTLS.
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var client = await _api.SignIn();
            // Arbitrary attachment bytes; the test checks that they arrive unchanged.
            var file = new byte[] { 80, 75, 3, 4, 1, 2, 3 };
            // The file travels as a data URI with the xlsx MIME type.
            var body = new[] { new { user_id = user, file_name = "July " + _tag, file = "data:" + Xlsx + ";base64," + Convert.ToBase64String(file) } };
            // A plain file name instead of a data URI is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/Payroll/SendPayrollOnMail", new[] { new { user_id = user, file_name = "July", file = "July.xlsx" } })).StatusCode);
            // Before the test's SMTP server starts, the valid request is also answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/Payroll/SendPayrollOnMail", body)).StatusCode);
            var inbox = new Inbox();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(inbox);
            // Only the user webapi with password webapi may authenticate.
            services.Add(new DelegatingUserAuthenticator((name, password) => name == "webapi" && password == "webapi"));
            // Passing false to Port means no TLS at connect time. With a certificate set, TLS is
            // reached through STARTTLS, and authentication is required.
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Port(ApiFixture.SmtpPort, false).Certificate(certificate).AuthenticationRequired()).Build();
            using var stop = new CancellationTokenSource();
            // Runs in the background until stop is cancelled.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
#pragma warning disable SYSLIB0014
            // This static callback applies to the whole process, so it accepts only the
            // certificate whose hash equals the generated thumbprint, and it is cleared in
            // finally.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert?.GetCertHashString() == certificate.Thumbprint;
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/v1/Payroll/SendPayrollOnMail", body)).StatusCode);

                // Waits up to 30 seconds for the message.
                var (message, secure, login) = await inbox.Received.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Expected: sent after STARTTLS as webapi, addressed to the user, copied to the
                // admin, with subject "Payroll " plus the file name.
                Assert.Equal((true, "webapi", "Mail" + _tag + "@example.com", ApiFixture.AdminEmail, "Payroll July " + _tag),
                    (secure, login, message.To.Mailboxes.Single().Address, message.Cc.Mailboxes.Single().Address, message.Subject));
                var attachment = (MimePart)message.Attachments.Single();
                // The attachment is named after the file name plus ".xlsx" and has the xlsx MIME
                // type; its decoded content must equal the bytes sent.
                Assert.Equal(("July " + _tag + ".xlsx", Xlsx), (attachment.FileName, attachment.ContentType.MimeType));
                var content = new MemoryStream();
                attachment.Content.DecodeTo(content);
                Assert.Equal(file, content.ToArray());
            }
            finally
            {
                // Restores certificate validation and stops the server even if an assertion
                // failed.
                ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
                stop.Cancel();
            }
        }
    }
}
