/*
 * Integration tests for the task-management API. They sign in through the shared ApiFixture, call
 * endpoints over HTTP, and check results through listing endpoints or direct SQL on the test
 * database. Call treats any non-200 reply as a test failure, so refusals are read from the message
 * or status fields of a 200 body. Unique suffixes on titles and emails keep rows from different
 * tests and repeated runs apart in the shared database. The last test drives the Coravel queue and
 * scheduler directly and reads what the jobs write to the console.
 */
using System.Net;
using Coravel.Queuing;
using Coravel.Queuing.Interfaces;
using Coravel.Scheduling.Schedule;
using Coravel.Scheduling.Schedule.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using WebApi.Services;
using Xunit;

namespace WebApi.Tests
{
    /// <summary>
    /// xUnit gives every class in the "api" collection the same ApiFixture and does not run those
    /// classes in parallel with each other.
    /// </summary>
    [Collection("api")]
    public class TaskManagementTests
    {
        /// <summary>
        /// Shared with the other test classes, so rows created here stay visible to them and to
        /// later runs.
        /// </summary>
        private readonly ApiFixture _api;

        public TaskManagementTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// A GUID in "N" format is 32 hex digits, so the suffix is the first 10 of them, as in
        /// "Proj 3f2a9c01bd". Searches and duplicate checks by title therefore only match rows this
        /// test made.
        /// </summary>
        private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        private async Task<(HttpClient client, int id)> NewUser(int roleId)
        {
            string email = Unique("tm").Replace(" ", "") + "@example.com";
            int id = await _api.AddUser(email, roleId);
            return (await _api.SignIn(email), id);
        }

        /// <summary>
        /// Success that returns no payload comes back as an empty body. It maps to null, which is
        /// why plain success is asserted with Assert.Null.
        /// </summary>
        private static async Task<JToken> Call(HttpClient client, string path, string method = "POST")
        {
            var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), "api/v1/TaskManagement/" + path));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string body = await response.Content.ReadAsStringAsync();
            return body == "" ? null : JToken.Parse(body);
        }

        private async Task<int> Id(string sql, string name) => Convert.ToInt32(await _api.Sql(sql, ("@n", name)));

        /// <summary>
        /// Polls up to 100 times with 100 ms pauses, about ten seconds. On timeout it returns
        /// quietly, so the assertion that follows reports the failure.
        /// </summary>
        private static async Task Until(Func<Task<bool>> done)
        {
            for (int i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        }

        [Fact]
        public async Task Projects_are_created_listed_renamed_archived_and_deleted()
        {
            var client = await _api.SignIn();
            string name = Unique("Proj"), renamed = Unique("Renamed");
            // The same name in upper case is refused, so the duplicate check ignores case. The
            // short name "abc" gets the name-required message.
            Assert.Null(await Call(client, $"CreateProject?name={name}"));
            Assert.Equal("Project Already Exists", (string)(await Call(client, $"CreateProject?name={name.ToUpper()}"))["message"]);
            Assert.Equal("Project name is required", (string)(await Call(client, "CreateProject?name=abc"))["message"]);
            // CreateProject returns no id, so the new row is found by its title.
            int id = await Id("SELECT project_id FROM Projects WHERE project_title = @n", name);
            Assert.Contains((await Call(client, "AllProjects", "GET")).Children(), p => (int)p["id"] == id);

            Assert.Null(await Call(client, $"UpdateProject?projectId={id}&name={renamed}"));
            var listing = await Call(client, $"ProjectListing?searchQuery={renamed}", "GET");
            Assert.Equal(1, (int)listing["total_records"]);
            // The default SignIn user appears in the listing as "admin".
            Assert.Equal("admin", (string)listing["data"][0]["created_by_name"]);

            // Archiving removes the project from the default listing and from AllProjects. It
            // still appears when viewArchived=true is passed.
            Assert.Equal(200, (int)(await Call(client, $"ArchiveProject?projectId={id}"))["status"]);
            Assert.Equal(0, (int)(await Call(client, $"ProjectListing?searchQuery={renamed}", "GET"))["total_records"]);
            Assert.Equal(1, (int)(await Call(client, $"ProjectListing?searchQuery={renamed}&viewArchived=true", "GET"))["total_records"]);
            Assert.DoesNotContain((await Call(client, "AllProjects", "GET")).Children(), p => (int)p["id"] == id);
            // A second ArchiveProject on the same project sets project_status back to 'active'.
            await Call(client, $"ArchiveProject?projectId={id}");
            Assert.Equal("active", (string)await _api.Sql("SELECT project_status FROM Projects WHERE project_id = @id", ("@id", id)));

            Assert.Equal(200, (int)(await Call(client, $"DeleteProject?projectId={id}", "DELETE"))["status"]);
            Assert.Equal(0, (int)(await Call(client, $"ProjectListing?searchQuery={renamed}", "GET"))["total_records"]);
        }

        [Fact]
        public async Task Project_changes_need_the_flags_of_permission_18()
        {
            var admin = await _api.SignIn();
            string name = Unique("Guarded");
            await Call(admin, $"CreateProject?name={name}");
            int id = await Id("SELECT project_id FROM Projects WHERE project_title = @n", name);
            // Role 2 lacks the flags needed here. Create and update are refused with messages,
            // while archive and delete answer with status 404 in the body.
            var (user, _) = await NewUser(2);

            Assert.Equal("You are not allowed to create project", (string)(await Call(user, $"CreateProject?name={Unique("Other")}"))["message"]);
            Assert.Equal("You are not allowed to update project", (string)(await Call(user, $"UpdateProject?projectId={id}&name={Unique("Other")}"))["message"]);
            Assert.Equal(404, (int)(await Call(user, $"ArchiveProject?projectId={id}"))["status"]);
            Assert.Equal(404, (int)(await Call(user, $"DeleteProject?projectId={id}", "DELETE"))["status"]);
            // The SQL check confirms that none of the refused calls changed the title, status or
            // deleted flag.
            Assert.Equal(name, (string)await _api.Sql("SELECT project_title FROM Projects WHERE project_id = @id AND project_status = 'active' AND is_deleted = 0", ("@id", id)));
        }

        [Fact]
        public async Task Another_companys_projects_take_no_tasks_and_clash_with_no_titles()
        {
            var admin = await _api.SignIn();
            string a = Unique("Foreign"), b = Unique("Foreign");
            // Two projects are inserted for company 2 with distinct titles a and b. For a
            // multi-row INSERT, MySQL's LAST_INSERT_ID gives the id of the first row, so foreign
            // is project a.
            int foreign = Convert.ToInt32(await _api.Sql("INSERT INTO Projects (project_title, project_status, company_id, is_deleted) VALUES (@a, 'active', 2, 0), (@b, 'active', 2, 0); SELECT LAST_INSERT_ID()", ("@a", a), ("@b", b)));
            var (client, uid) = await NewUser(1);

            // This uses a raw PostAsync because the expected reply is an HTTP 404, which Call
            // would reject.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"api/v1/TaskManagement/CreateTask?projectId={foreign}&name=Foreign task", null)).StatusCode);
            // A task is placed straight into the foreign project for this user. The Projects list
            // still comes back empty.
            await _api.Sql("INSERT INTO Tasks (task_name, user_id, project_id, company_id, status, is_pinned, is_deleted) VALUES ('Old task', @u, @p, '1', '1', 0, 0)", ("@u", uid.ToString()), ("@p", foreign.ToString()));
            Assert.Empty(await Call(client, "Projects", "GET"));

            Assert.Null(await Call(admin, $"CreateProject?name={a}"));
            // Title a now exists in both companies, so the lookup is filtered to company 1.
            int own = await Id("SELECT project_id FROM Projects WHERE project_title = @n AND company_id = 1", a);
            // The rename to b, which the foreign company also uses, succeeds. Together with the
            // create above, this shows title clashes are only checked within one company.
            Assert.Null(await Call(admin, $"UpdateProject?projectId={own}&name={b}"));
        }

        [Fact]
        public async Task Tasks_are_created_listed_pinned_renamed_archived_and_deleted()
        {
            var admin = await _api.SignIn();
            string project = Unique("TaskProj");
            await Call(admin, $"CreateProject?name={project}");
            int pid = await Id("SELECT project_id FROM Projects WHERE project_title = @n", project);
            var (client, _) = await NewUser(1);

            Assert.Null(await Call(client, $"CreateTask?projectId={pid}&name=Alpha task"));
            Assert.Null(await Call(client, $"CreateTask?projectId={pid}&name=Beta task"));
            Assert.Equal("Task Already Exists", (string)(await Call(client, $"CreateTask?projectId={pid}&name=ALPHA TASK"))["message"]);
            Assert.Equal("Project and task name required", (string)(await Call(client, $"CreateTask?projectId={pid}&name=abc"))["message"]);
            // The user has tasks in only this project, so Projects returns exactly one entry.
            Assert.Equal(pid, (int)(await Call(client, "Projects", "GET")).Single()["id"]);

            var tasks = await Call(client, $"Tasks?projectId={pid}", "GET");
            // Before any pin, the tasks come back in creation order: Alpha first, then Beta.
            int alpha = (int)tasks[0]["task_id"], beta = (int)tasks[1]["task_id"];
            await Call(client, $"PinUnpinTask?taskId={beta}");
            // Pinning Beta moves it ahead of Alpha.
            Assert.Equal(beta, (int)(await Call(client, $"Tasks?projectId={pid}", "GET"))[0]["task_id"]);

            // A rename onto another task's name is refused even when the case differs.
            Assert.Equal("Task Already Exists", (string)(await Call(client, $"UpdateTask?taskId={alpha}&name=beta TASK"))["message"]);
            Assert.Null(await Call(client, $"UpdateTask?taskId={alpha}&name=Alpha renamed"));

            Assert.Equal(200, (int)(await Call(client, $"ArchiveTask?taskId={alpha}"))["status"]);
            // PinUnpinTask on the archived Alpha leaves it unpinned in the archived listing.
            await Call(client, $"PinUnpinTask?taskId={alpha}");
            var archived = await Call(client, $"TasksListing?projectId={pid}&viewArchived=true", "GET");
            Assert.Equal("Alpha renamed", (string)archived["data"].Single()["task_name"]);
            Assert.False((bool)archived["data"][0]["is_pinned"]);

            Assert.Equal(200, (int)(await Call(client, $"DeleteTask?taskId={beta}", "DELETE"))["status"]);
            // The total is 0 because Alpha is archived and Beta is deleted. A second delete of
            // Beta answers with status 404 in the body.
            Assert.Equal(0, (int)(await Call(client, $"TasksListing?projectId={pid}", "GET"))["total_records"]);
            Assert.Equal(404, (int)(await Call(client, $"DeleteTask?taskId={beta}", "DELETE"))["status"]);
        }

        [Fact]
        public async Task StartStopUserTask_tracks_work_and_breaks_in_summary_attendance_and_limits()
        {
            var admin = await _api.SignIn();
            string project = Unique("Timed");
            await Call(admin, $"CreateProject?name={project}");
            int pid = await Id("SELECT project_id FROM Projects WHERE project_title = @n", project);
            var (client, uid) = await NewUser(1);
            // The schedule row has a daily limit of 0.5. Later assertions show that 30 worked
            // minutes reach it.
            await _api.Sql("INSERT INTO Schedules (user_id, company_id, is_strict_schedule, schedule_type, schedule_daily_limit, schedule_weekly_limit, schedule_monthly_limit, schedule_min_hrs) VALUES (@u, 1, 0, 'Fixed', 0.5, 40, 160, '04:00:00')", ("@u", uid));
            await Call(client, $"CreateTask?projectId={pid}&name=Timed work");
            int task = await Id("SELECT task_id FROM Tasks WHERE project_id = @n", pid.ToString());

            Assert.Empty(await Call(client, "Summary", "GET"));
            // An empty checkin_type is refused. A task id 1000 past the real one gives the generic
            // error message.
            Assert.Equal("Please define checkin type", (string)(await Call(client, $"StartStopUserTask?checkin_type=&task_id={task}&is_break=0"))["message"]);
            Assert.Equal("Some error occured", (string)(await Call(client, $"StartStopUserTask?checkin_type=start&task_id={task + 1000}&is_break=0"))["message"]);

            Assert.Null(await Call(client, $"StartStopUserTask?checkin_type=start&task_id={task}&is_break=0"));
            var summary = await Call(client, "Summary", "GET");
            Assert.Equal("Active", (string)summary["task"]["status"]);
            Assert.Equal(project, (string)summary["task"]["project_name"]);
            // checkin_start holds Unix seconds, so subtracting 1800 makes the open work check-in
            // 30 minutes old.
            await _api.Sql("UPDATE Checkins SET checkin_start = checkin_start - 1800 WHERE user_id = @u", ("@u", uid));

            // Task 0 with is_break=1 starts a break. The summary then shows "Break" and counts the
            // preceding 30 minutes as work.
            await Call(client, "StartStopUserTask?checkin_type=start&task_id=0&is_break=1");
            summary = await Call(client, "Summary", "GET");
            Assert.Equal("Break", (string)summary["task"]["project_id"]);
            Assert.Equal(30, (int)summary["basic"]["total_work_time"]);

            // Stopping ends the break. The work time is then expected in the Attendance row for
            // the UTC date and in the limit check.
            await Call(client, "StartStopUserTask?checkin_type=stop&task_id=0&is_break=0");
            Assert.Equal("Not Working", (string)(await Call(client, "Summary", "GET"))["task"]["task_name"]);
            Assert.Equal(30, Convert.ToInt32(await _api.Sql("SELECT total_worked_min FROM Attendance WHERE user_id = @u AND date = UTC_DATE()", ("@u", uid))));
            var limits = await Call(client, "CheckLimitAndSchedule", "GET");
            Assert.Equal(30, (int)limits["worked_today_min"]);
            Assert.True((bool)limits["daily_limit_reached"]);
            // checkin_end = 0 marks an open check-in, so a count of 0 means stop left nothing
            // running.
            Assert.Equal(0, Convert.ToInt32(await _api.Sql("SELECT COUNT(*) FROM Checkins WHERE user_id = @u AND checkin_end = 0", ("@u", uid))));
        }

        [Fact]
        public async Task Queued_UserQueue_records_todays_attendance_and_scheduler_runs_report_job()
        {
            var (_, uid) = await NewUser(1);
            // The schedule sets a daily limit of 6. The check-in is closed and runs from 1200
            // seconds ago to now, which is 20 minutes, so the Attendance row below should read
            // "6:20".
            await _api.Sql("INSERT INTO Schedules (user_id, company_id, is_strict_schedule, schedule_type, schedule_daily_limit, schedule_weekly_limit, schedule_monthly_limit, schedule_min_hrs) VALUES (@u, 1, 0, 'Fixed', 6, 30, 120, '04:00:00');" +
                "INSERT INTO Checkins (user_id, task_id, project_id, date_start, checkin_start, checkin_end, is_break, is_manual, is_approved, is_running, is_deleted) VALUES (@u, 0, 0, UTC_TIMESTAMP(), UNIX_TIMESTAMP() - 1200, UNIX_TIMESTAMP(), 0, 0, 0, 0, 0)", ("@u", uid));
            string key = Unique("key").Replace(" ", "");
            // The filters text carries a unique key. The job's output is expected to show
            // "{key}=1" and "other=2" on consecutive lines.
            await _api.Sql("INSERT INTO ReportSchedules (email, report_type, report_format, filters) VALUES ('boss@example.com', 'attendance', 'pdf', @f)", ("@f", $"report:attendance:{key}=1&other=2;sort=name"));

            var output = new StringWriter();
            var console = Console.Out;
            // The jobs may write from other threads, so the capture writer is synchronized. The
            // original writer is put back in finally so other tests print normally.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                var queue = _api.Services.GetRequiredService<IQueue>();
                queue.QueueInvocableWithPayload<UserQueue, Payload>(new Payload { user_id = uid, tenant_id = 1 });
                // ConsumeQueueAsync on Coravel's Queue runs the queued UserQueue invocation now
                // rather than on the background interval.
                await ((Queue)queue).ConsumeQueueAsync();
                await Until(async () => Convert.ToInt32(await _api.Sql("SELECT COUNT(*) FROM Attendance WHERE user_id = @u", ("@u", uid))) > 0);
                Assert.Equal("6:20", (string)await _api.Sql("SELECT CONCAT(daily_limit, ':', total_worked_min) FROM Attendance WHERE user_id = @u AND date = UTC_DATE()", ("@u", uid)));
                // The attendance row and the console line are written asynchronously, so both are
                // awaited by polling.
                await Until(() => Task.FromResult(output.ToString().Contains($"Sp Execute return 20 {uid}")));
                Assert.Contains($"Sp Execute return 20 {uid}", output.ToString());

                var scheduler = (Scheduler)_api.Services.GetRequiredService<IScheduler>();
                // RunAtAsync runs the scheduled events due at that fixed UTC moment. The report
                // job is expected to be due then. Draining the queue afterwards runs any work the
                // scheduled run queued.
                await scheduler.RunAtAsync(new DateTime(2030, 1, 1, 5, 0, 0, DateTimeKind.Utc));
                await ((Queue)queue).ConsumeQueueAsync();
                await Until(() => Task.FromResult(output.ToString().Contains("other=2")));
                Assert.Contains($"{key}=1{Environment.NewLine}other=2", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
