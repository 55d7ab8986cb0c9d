using System.Buffers;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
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
        private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

        public PayrollTests(ApiFixture api)
        {
            _api = api;
            _ = api.Server;
        }

        private async Task<int> Sql(string sql, params (string, object)[] p)
        {
            return Convert.ToInt32(await _api.Sql("SET SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'; " + sql, p) ?? 0);
        }

        private async Task<(int loc, int dep)> Place()
        {
            int loc = await Sql("INSERT INTO Locations (location_name, company_key, payroll_period, payroll_type, payroll_currency, overtime_payrate, payroll_weekly_schedule, schedule_daily_limit) VALUES (@n, 1, 'Monthly', 'Hourly', 'USD', 1.5, 'mon-fri', 8); SELECT LAST_INSERT_ID();", ("@n", "Pay " + _tag));
            int dep = await Sql("INSERT INTO Departments (department_name, location, company_key) VALUES (@n, @l, 1); SELECT LAST_INSERT_ID();", ("@n", "Pay " + _tag), ("@l", loc.ToString()));
            return (loc, dep);
        }

        private async Task<int> Person((int loc, int dep) at, string name, string category, string period, string type, double salary, double rate, int allowance)
        {
            int id = await Sql("INSERT INTO Users (user_name, user_email, status, company_key, role_id, office_id, department_id, user_category, user_position, user_type) VALUES (@n, @e, 1, 1, 2, @l, @d, @c, 'Staff', 'Full Time'); SELECT LAST_INSERT_ID();",
                ("@n", name + " " + _tag), ("@e", name + _tag + "@example.com"), ("@l", at.loc), ("@d", at.dep), ("@c", category));
            await Sql("INSERT INTO User_Departments (uid, depid) VALUES (@u, @d); INSERT INTO Schedules (user_id, company_id, schedule_daily_limit) VALUES (@u, 1, 8); INSERT INTO Payroll (user_id, company_id, payroll_period, payroll_type, payroll_currency, total_salary, payroll_rate, payroll_allownce, payroll_status) VALUES (@u, 1, @p, @t, 'USD', @s, @r, @a, 'Active');",
                ("@u", id), ("@d", at.dep), ("@p", period), ("@t", type), ("@s", salary), ("@r", rate), ("@a", allowance));
            return id;
        }

        private Task<int> Worked(int user, string date, int minutes) => Sql("INSERT INTO Attendance (user_id, date, daily_limit, total_worked_min) VALUES (@u, @d, 8, @m)", ("@u", user), ("@d", date), ("@m", minutes));

        private Task<int> OverTime(int user, string date, int minutes, string status, DateTime? approved = null) => Sql("INSERT INTO Over_Time_Requests (user_id, date, minutes, status, created_date, modified_date) VALUES (@u, @d, @m, @s, NOW(), @a)", ("@u", user), ("@d", date), ("@m", minutes), ("@s", status), ("@a", approved));

        private static async Task<JArray> Json(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var text = await response.Content.ReadAsStringAsync(); Assert.True(text.StartsWith("["), text); return JArray.Parse(text);
        }

        private static JObject Row(JArray periods, string start, int user) => (JObject)periods.Where(p => Day(p["periodStart"]) == start).SelectMany(p => p["users"]).First(u => (int)u["userId"] == user);

        private static string Day(JToken date) => ((DateTime)date).ToString("yyyy-MM-dd");

        [Fact]
        public async Task Payroll_lists_each_pay_period_with_fixed_and_hourly_exempt_and_non_exempt_pay()
        {
            var at = await Place();
            int fixedExempt = await Person(at, "Fixa", "Exempt", "Twice A Month", "Fixed Rate", 4400, 0, 200);
            int hourly = await Person(at, "Hana", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 100);
            int fixedMonthly = await Person(at, "Mona", "Non-Exempt", "Monthly", "Fixed Rate", 3680, 0, 0);
            await Worked(fixedExempt, "2019-07-01", 480);
            await Worked(fixedExempt, "2019-07-06", 300);
            await Worked(hourly, "2019-07-01", 600);
            await Worked(hourly, "2019-07-02", 360);
            await Worked(fixedMonthly, "2019-07-16", 420);
            await OverTime(hourly, "2019-07-01", 120, "Approved");
            await OverTime(hourly, "2019-07-03", 60, "Pending");
            await OverTime(fixedMonthly, "2019-07-16", 90, "Approved");
            int pvt = await Sql("INSERT INTO Time_Off_Types (name) VALUES ('PVT'); SELECT LAST_INSERT_ID();");
            int sick = await Sql("INSERT INTO Time_Off_Types (name) VALUES ('Sick'); SELECT LAST_INSERT_ID();");
            await Sql("INSERT INTO Time_Off_Requests (user_id, time_off_type_id, date_from, date_to, hours, status) VALUES (@h, @pvt, '2019-07-08', '2019-07-09', 16, 'Approved'), (@m, @sick, '2019-07-18', '2019-07-18', 8, 'Approved'), (@m, @sick, '2019-07-19', '2019-07-19', 8, 'Rejected')",
                ("@h", hourly), ("@m", fixedMonthly), ("@pvt", pvt), ("@sick", sick));
            var client = await _api.SignIn();
            (await client.PostAsJsonAsync("api/v1/Calendar", new { title = "Payroll " + _tag, description = "", start_date = "2019-07-17", end_date = "2019-07-17", type = "Holiday", is_paid = true, CalendarEventApply = new[] { new { dept_id = at.dep } } })).EnsureSuccessStatusCode();
            foreach (var bonus in new[] { 50, 75 })
            {
                (await client.PostAsJsonAsync("api/v1/Payroll/SavePayrollDraft", new { user_id = hourly, start_date = "2019-07-01", end_date = "2019-07-15", bonus_adjust = bonus, adjust_note = "bonus " + bonus, reimbursement_amount = 12.5, reimbursement_note = "taxi" })).EnsureSuccessStatusCode();
            }
            (await client.PostAsJsonAsync("api/v1/Payroll/AddReminder", new { selectedUsers = new[] { fixedMonthly }, notes = "check bank " + _tag, date = "2019-07-20" })).EnsureSuccessStatusCode();

            var periods = await Json(await client.GetAsync($"api/v1/Payroll?_date_from=2019-07-01&_date_to=2019-07-31&_location={at.loc}"));

            Assert.Equal(new[] { "2019-07-01/2019-07-15", "2019-07-01/2019-07-31", "2019-07-16/2019-07-31" }, periods.Select(p => Day(p["periodStart"]) + "/" + Day(p["periodEnd"])).OrderBy(x => x));
            var f = Row(periods, "2019-07-01", fixedExempt);
            Assert.Equal((88.0, 8.0, 5.0, 25.0), ((double)f["payperiod_working_hours"], (double)f["regular_hours"], (double)f["fixed_user_regular_overtime"], (double)f["hourly_payrate"]));
            Assert.Equal((2325.0, 100.0, 2425.0, 80.0), ((double)f["regular_pay"], (double)f["allowance"], (double)f["total_payment"], (double)f["absent_hrs"]));
            var h = Row(periods, "2019-07-01", hourly);
            Assert.Equal((14.0, 2.0, 2.0, 16.0, 30.0), ((double)h["regular_hours"], (double)h["partial_hrs"], (double)h["overtime_hours"], (double)h["pvt_leaves"], (double)h["overtime_payrate"]));
            Assert.Equal((75.0, "bonus 75", 12.5, 1, 710.0), ((double)h["bonus_adj"], (string)h["bonus_adj_notes"], (double)h["reimbursements_amount"], (int)h["pending_requests_count"], (double)h["total_payment"]));
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Payroll_Draft WHERE user_id = @u", ("@u", hourly)));
            Assert.Equal(8.0, (double)Row(periods, "2019-07-16", hourly)["holidays"]);
            var m = Row(periods, "2019-07-01", fixedMonthly);
            Assert.Equal((184.0, 7.0, 1.5, 8.0, 8.0, 20.0), ((double)m["payperiod_working_hours"], (double)m["regular_hours"], (double)m["overtime_hours"], (double)m["holidays"], (double)m["pst_leaves"], (double)m["hourly_payrate"]));
            Assert.Equal((505.0, "check bank " + _tag), ((double)m["total_payment"], (string)m["reminder_notes"]));
        }

        [Fact]
        public async Task Paid_rows_are_locked_shown_in_history_voided_once_and_late_overtime_goes_to_the_next_payroll()
        {
            var at = await Place();
            int user = await Person(at, "Lock", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 0);
            await Worked(user, "2019-07-01", 480);
            var client = await _api.SignIn();
            var row = Row(await Json(await client.GetAsync($"api/v1/Payroll?_date_from=2019-07-01&_date_to=2019-07-15&_users={user}")), "2019-07-01", user);
            row["user_id"] = user;
            row["date_from"] = "2019-07-01";
            row["date_to"] = "2019-07-15";
            row["is_paid"] = true;
            (await client.PostAsJsonAsync("api/v1/Payroll/MarkAsPaid", new[] { row.ToObject<Dictionary<string, object>>() })).EnsureSuccessStatusCode();
            await OverTime(user, "2019-07-02", 60, "Approved", DateTime.Now.AddMinutes(5));
            await Worked(user, "2019-07-03", 480);

            var next = Row(await Json(await client.GetAsync($"api/v1/Payroll?_date_from=2019-07-16&_date_to=2019-07-31&_users={user}")), "2019-07-16", user);
            Assert.Equal((1.0, 8.0, 30.0, 160.0), ((double)next["previous_payroll_overtime_hours"], (double)next["previous_payroll_standby_hours"], (double)next["previous_payroll_overtime_pay"], (double)next["previous_payroll_standby_pay"]));

            var history = Row(await Json(await client.GetAsync($"api/v1/Payroll/history?_date_from=2019-07-01&_date_to=2019-07-31&_users={user}")), "2019-07-01", user);
            Assert.Equal((8.0, 160.0, false), ((double)history["regular_hours"], (double)history["total_payment"], (bool)history["is_voided"]));
            var voiding = new { periodStart = "2019-07-01", periodEnd = "2019-07-15", selectedUsers = new[] { user }, reason = "wrong " + _tag };
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/v1/Payroll/VoidHistory", voiding)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/Payroll/VoidHistory", voiding)).StatusCode);
            history = Row(await Json(await client.GetAsync($"api/v1/Payroll/history?_date_from=2019-07-01&_date_to=2019-07-31&_users={user}")), "2019-07-01", user);
            Assert.Equal((true, "wrong " + _tag), ((bool)history["is_voided"], (string)history["void_reason"]));
        }

        [Fact]
        public async Task Payroll_settings_are_listed_by_filter_and_updates_are_logged_and_applied_only_when_asked()
        {
            var at = await Place();
            int kept = await Person(at, "Kept", "Exempt", "Monthly", "Fixed Rate", 3000, 0, 0);
            int changed = await Person(at, "Changed", "Non-Exempt", "Twice A Month", "Hourly", 0, 20, 100);
            var client = await _api.SignIn();
            var list = JArray.Parse(await client.GetStringAsync($"api/v1/Payroll/GetPayRollData?_departments={at.dep}&_user_status=1"));
            Assert.Equal(new[] { changed, kept }, list.Select(u => (int)u["user_id"]));
            Assert.Equal(("Hourly", 20.0, "100"), ((string)list[0]["payroll_type"], (double)list[0]["payroll_rate"], (string)list[0]["payroll_allownce"]));

            var update = new[] { (kept, false), (changed, true) }.Select(x => new { user_id = x.Item1, company_id = 1, date = "2019-08-01", payroll_period = "Monthly", payroll_type = "Hourly", payroll_currency = "EUR", total_salary = "0", payroll_rate = 25, payroll_allownce = "150", payroll_status = "Active", notes = "raise", update_current_record = x.Item2 });
            var result = JObject.Parse(await (await client.PostAsJsonAsync("api/v1/Payroll/UpdateUsersPayroll", update)).Content.ReadAsStringAsync());
            Assert.True((bool)result["success"]);
            Assert.Equal(2, await Sql("SELECT COUNT(*) FROM Log_Payroll_Update WHERE user_id IN (@a, @b) AND new_payroll_currency = 'EUR' AND notes = 'raise'", ("@a", kept), ("@b", changed)));
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Log_Payroll_Update WHERE user_id = @u AND old_payroll_period = 'Twice A Month' AND old_payroll_rate = 20 AND new_payroll_rate = 25", ("@u", changed)));
            Assert.Equal(25, await Sql("SELECT payroll_rate FROM Payroll WHERE user_id = @u", ("@u", changed)));
            Assert.Equal(1, await Sql("SELECT COUNT(*) FROM Payroll WHERE user_id = @u AND payroll_currency = 'USD' AND total_salary = 3000", ("@u", kept)));
        }

        [Fact]
        public async Task Reminders_are_added_per_user_and_deleted_once()
        {
            var at = await Place();
            int user = await Person(at, "Remi", "Exempt", "Monthly", "Fixed Rate", 3000, 0, 0);
            var client = await _api.SignIn();
            (await client.PostAsJsonAsync("api/v1/Payroll/AddReminder", new { selectedUsers = new[] { user }, notes = "remind " + _tag, date = "2019-09-02" })).EnsureSuccessStatusCode();
            int id = await Sql("SELECT id FROM Payroll_Reminders WHERE user_id = @u AND notes = @n", ("@u", user), ("@n", "remind " + _tag));
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"api/v1/Payroll/DeleteReminder?id={id}")).StatusCode);
            Assert.Equal(1, await Sql("SELECT is_deleted FROM Payroll_Reminders WHERE id = @i", ("@i", id)));
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"api/v1/Payroll/DeleteReminder?id={id}")).StatusCode);
        }

        private class Inbox : MessageStore
        {
            public readonly TaskCompletionSource<(MimeMessage message, bool secure, string user)> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                Received.TrySetResult((MimeMessage.Load(new MemoryStream(buffer.ToArray())), context.Pipe.IsSecure, context.Authentication.User));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        [Fact]
        public async Task SendPayrollOnMail_sends_the_file_as_attachment_over_starttls()
        {
            var at = await Place();
            int user = await Person(at, "Mail", "Exempt", "Monthly", "Fixed Rate", 3000, 0, 0);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var inbox = new Inbox();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(inbox);
            services.Add(new DelegatingUserAuthenticator((name, password) => name == "webapi" && password == "webapi"));
            var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Port(ApiFixture.SmtpPort, false).Certificate(certificate).AuthenticationRequired()).Build();
            using var stop = new CancellationTokenSource();
            var server = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None || cert?.GetCertHashString() == certificate.Thumbprint;
            try
            {
                var client = await _api.SignIn();
                var file = new byte[] { 80, 75, 3, 4, 1, 2, 3 };
                var body = new[] { new { user_id = user, file_name = "July " + _tag, file = "data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64," + Convert.ToBase64String(file) } };
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/v1/Payroll/SendPayrollOnMail", body)).StatusCode);

                var (message, secure, login) = await inbox.Received.Task.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.True(secure);
                Assert.Equal("webapi", login);
                Assert.Equal("Mail" + _tag + "@example.com", message.To.Mailboxes.Single().Address);
                Assert.Equal(ApiFixture.AdminEmail, message.Cc.Mailboxes.Single().Address);
                Assert.Equal("Payroll July " + _tag, message.Subject);
                var attachment = (MimePart)message.Attachments.Single();
                Assert.Equal(("July " + _tag + ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"), (attachment.FileName, attachment.ContentType.MimeType));
                var content = new MemoryStream();
                attachment.Content.DecodeTo(content);
                Assert.Equal(file, content.ToArray());
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
                stop.Cancel();
            }
        }
    }
}
