/*
 * Evaluation workflow tests on the shared api fixture. Chain adds two managerial roles and posts a
 * two-step Role approval flow through them, returning the flow id and one user per role. NewUser
 * makes users with a join date a given number of days back and optional recurrence, probation,
 * workflow and status. The tests cover the SaveEvaluationRequests job: who becomes due, approval
 * rows, tenants, repeat runs and a failing row. They also cover a manual evaluation passed from
 * manager to director, template answers and reports, and categories with immediate evaluations.
 * Expected dates are computed in SQL from CURDATE, so they follow the database's date.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class EvaluationTests
    {
        private readonly ApiFixture _api;

        public EvaluationTests(ApiFixture api)
        {
            _api = api;
            // Runs once per test instance before any test code; the client it returns is not kept.
            _api.CreateClient();
        }

        /// <summary>
        /// Same LAST_INSERT_ID pattern as ScopeData.Insert, here for tenant-1 setup rows.
        /// </summary>
        private async Task<int> Scalar(string sql, params (string, object)[] p) => Convert.ToInt32(await _api.Sql(sql + "; SELECT LAST_INSERT_ID();", p));

        /// <summary>
        /// Creates a user in department 1. flow is the evaluation_workflow_id (null for none),
        /// dojDaysAgo sets user_doj back from today, and status 0 marks the inactive case.
        /// </summary>
        private async Task<(int id, string email)> NewUser(int role, int? flow, int dojDaysAgo, string recurrent = null, int probation = 0, bool afterProbation = false, int status = 1)
        {
            // The "N" format gives 32 hex digits without hyphens, keeping the address unique per
            // call.
            var email = $"ev{Guid.NewGuid():N}@eval.test";
            var id = await _api.AddUser(email, role, 1, ("status", status), ("user_doj", DateTime.Today.AddDays(-dojDaysAgo)),
                ("recurrent_eve", recurrent), ("user_probation", probation), ("eva_after_probation", afterProbation), ("evaluation_workflow_id", flow));
            return (id, email);
        }

        // Two approver roles above the User role, one user each, and a chronological Role flow through them.
        private async Task<(int flow, (int id, string email) manager, (int id, string email) director)> Chain(string flowType = "ChronologicalOrder")
        {
            var roles = new List<int>();
            foreach (var precedence in new[] { 5, 6 })
            {
                // Names get a random 8-hex suffix so repeated runs add distinct roles.
                var role = await Scalar("INSERT INTO Roles (name, precedence, role_type, is_managerial, tenant_id) VALUES (@n, @p, 'user', 1, 1)", ("@n", "Eval" + Guid.NewGuid().ToString("N")[..8]), ("@p", precedence));
                // Grants read, create, update and delete at All access on the module 8 /
                // permission 16 pair.
                await _api.Sql("INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, `create`, `update`, `delete`, access_level, tenant_id) VALUES (@r, 8, 16, 1, 1, 1, 1, 'All', 1)", ("@r", role));
                roles.Add(role);
            }
            var admin = await _api.SignIn();
            // sort_id 1 is roles[0], so the manager's step comes before the director's. flowType
            // picks ChronologicalOrder or AllAtOnce.
            var flow = JObject.Parse(await (await admin.PostAsJsonAsync("api/v1/ApprovalFlow", new
            {
                name = "Eval chain " + Guid.NewGuid().ToString("N")[..6],
                type = "Role",
                flow_type = flowType,
                template_type = "Evaluation",
                is_self = false,
                steps = new[] { new { role_id = roles[0], sort_id = 1 }, new { role_id = roles[1], sort_id = 2 } }
            })).Content.ReadAsStringAsync());
            // Approvers joined 2000 days ago and have no workflow of their own.
            return ((int)flow["id"], await NewUser(roles[0], null, 2000), await NewUser(roles[1], null, 2000));
        }

        private async Task<object> Sql(string sql, int id) => await _api.Sql(sql, ("@id", id));

        [Fact]
        public async Task Job_creates_requests_for_due_users_only_with_approval_rows()
        {
            var (flow, manager, director) = await Chain();
            // Quarterly, joined 150 days ago: expected due.
            var due = await NewUser(2, flow, 150, "Quarterly");
            // Quarterly, joined only 30 days ago: expected not due.
            var notDue = await NewUser(2, flow, 30, "Quarterly");
            // A 90-day probation with evaluation after probation; recurrence is empty.
            var probation = await NewUser(2, flow, 100, "", 90, true);
            var inactive = await NewUser(2, flow, 400, "Yearly", status: 0);
            var noFlow = await NewUser(2, null, 150, "Quarterly");
            // Probation length 0 with evaluation after probation; the expected date below shows
            // which length then applies.
            var probationDefault = await NewUser(2, flow, 100, "", 0, true);
            var allAtOnce = await NewUser(2, (await Chain("AllAtOnce")).flow, 150, "Quarterly");
            // A second company: a tenant 2 approver, a User-type flow with that approver as its
            // only step, and a due quarterly user on that flow.
            int approver2 = await _api.AddUser($"ev{Guid.NewGuid():N}@eval.test", 2, null, ("company_key", 2));
            int flow2 = await Scalar("INSERT INTO Approval_Workflows (name, type, flow_type, template_type, tenant_id) VALUES ('Second company', 'User', 'ChronologicalOrder', 'Evaluation', 2)");
            await _api.Sql("INSERT INTO Approval_Workflow_User_Steps (approval_workflow_id, user_id, sort_id) VALUES (@f, @u, 1)", ("@f", flow2), ("@u", approver2));
            int second = await _api.AddUser($"ev{Guid.NewGuid():N}@eval.test", 2, null, ("company_key", 2), ("user_doj", DateTime.Today.AddDays(-150)), ("recurrent_eve", "Quarterly"), ("evaluation_workflow_id", flow2));
            var admin = await _api.SignIn();
            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.CreateClient().GetAsync("api/Job/SaveEvaluationRequests")).StatusCode);
            // A signed-in ordinary user gets 403, so the job needs admin rights beyond
            // authentication.
            Assert.Equal(HttpStatusCode.Forbidden, (await (await _api.SignIn(due.email, ApiFixture.AdminPassword)).GetAsync("api/Job/SaveEvaluationRequests")).StatusCode);

            // Runs the job twice; the count of exactly one below shows the second run adds no
            // duplicate.
            for (int i = 0; i < 2; i++)
            {
                var response = await admin.GetAsync("api/Job/SaveEvaluationRequests");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("Done", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["message"]);
            }

            // The date is join date plus 3 months, both counted from CURDATE: 150 days back, then
            // forward 3 months.
            Assert.Equal(1L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id AND type = 'Quarterly' AND status = 'Pending' AND evaluation_date = DATE_ADD(DATE_SUB(CURDATE(), INTERVAL 150 DAY), INTERVAL 3 MONTH)", due.id));
            // Chronological flow: two approval rows, only the first (manager step) pending.
            Assert.Equal("1,0", await Sql("SELECT GROUP_CONCAT(a.is_pending ORDER BY a.id) FROM Evaluation_Request_Approvals a JOIN Evaluation_Requests r ON r.id = a.evaluation_request_id WHERE r.user_id = @id", due.id));
            Assert.Equal(manager.id, Convert.ToInt32(await Sql("SELECT pending_at FROM Evaluation_Requests WHERE user_id = @id", due.id)));
            // Both the request and its approval row carry tenant 2, taken from the second
            // company's user and flow.
            Assert.Equal("2,2", await Sql("SELECT CONCAT(r.tenant_id, ',', a.tenant_id) FROM Evaluation_Requests r JOIN Evaluation_Request_Approvals a ON a.evaluation_request_id = r.id WHERE r.user_id = @id", second));
            Assert.Equal(0L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id", notDue.id));
            Assert.Equal(0L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id", inactive.id));
            Assert.Equal("Probation", await Sql("SELECT type FROM Evaluation_Requests WHERE user_id = @id AND is_probation = 1", probation.id));
            // With user_probation 0 the date is join date plus 3 months less one day.
            Assert.Equal(1L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id AND evaluation_date = DATE_SUB(DATE_ADD(DATE_SUB(CURDATE(), INTERVAL 100 DAY), INTERVAL 3 MONTH), INTERVAL 1 DAY)", probationDefault.id));
            // A user with no workflow is refused with 400, and no request row is stored.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"api/v1/Evaluation/SaveCustomEvaluation?user_id={noFlow.id}&evaluation_date=2030-01-15", null)).StatusCode);
            Assert.Equal(0L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id", noFlow.id));
            await admin.PostAsync($"api/v1/Evaluation/SaveCustomEvaluation?user_id={allAtOnce.id}&evaluation_date=2030-01-15", null);
            // Two requests now exist (the job's quarterly one and the manual one), both AllAtOnce
            // with no pending_at.
            Assert.Equal(2L, await Sql("SELECT COUNT(*) FROM Evaluation_Requests WHERE user_id = @id AND approval_flow_type = 'AllAtOnce' AND pending_at IS NULL", allAtOnce.id));

            // Due quarterly user given an older pending request with no type, which the next job
            // run cannot handle.
            var broken = await NewUser(2, flow, 400, "Quarterly");
            await _api.Sql("INSERT INTO Evaluation_Requests (user_id, evaluation_date, status, tenant_id) VALUES (@id, DATE_SUB(CURDATE(), INTERVAL 200 DAY), 'Pending', 1)", ("@id", broken.id));
            var failed = await admin.GetAsync("api/Job/SaveEvaluationRequests");
            // The type is set before the status assertion, so the row is changed even when that
            // check fails.
            await _api.Sql("UPDATE Evaluation_Requests SET type = 'Manual' WHERE user_id = @id", ("@id", broken.id));
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        }

        [Fact]
        public async Task Custom_evaluation_moves_through_the_chain_until_approved()
        {
            var (flow, manager, director) = await Chain();
            var user = await NewUser(2, flow, 60);
            var admin = await _api.SignIn();
            var saved = await admin.PostAsync($"api/v1/Evaluation/SaveCustomEvaluation?user_id={user.id}&evaluation_date=2030-01-15", null);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // user_id 0 gets 400 with an error in the body.
            var zero = await admin.PostAsync("api/v1/Evaluation/SaveCustomEvaluation?user_id=0&evaluation_date=2030-01-15", null);
            Assert.Equal((HttpStatusCode.BadRequest, true), (zero.StatusCode, (await zero.Content.ReadAsStringAsync()).Contains("error")));

            foreach (var approver in new[] { manager, director })
            {
                var client = await _api.SignIn(approver.email, ApiFixture.AdminPassword);
                // pageSize=100 keeps the new request on the first page.
                var pending = JArray.Parse(await client.GetStringAsync("api/v1/Evaluation/EvaluationPendingAtManagement?pageSize=100"));
                var row = pending.Single(p => (int)p["user_id"] == user.id);
                Assert.Equal("Manual", (string)row["type"]);
                // A date_from after 15 January 2030 filters the request out.
                Assert.DoesNotContain(JArray.Parse(await client.GetStringAsync("api/v1/Evaluation/EvaluationPendingAtManagement?pageSize=100&_date_from=2030-02-01")), p => (int)p["user_id"] == user.id);
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/v1/Evaluation", new { id = (int)row["approval_id"], result = "ok" })).StatusCode);
                // The result row records the approving user's id.
                Assert.Equal(approver.id, Convert.ToInt32(await Sql("SELECT user_id FROM Evaluation_Approval_Results WHERE evaluation_approval_id = @id", (int)row["approval_id"])));
                // A second post on the same approval answers 204.
                Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/v1/Evaluation", new { id = (int)row["approval_id"], result = "again" })).StatusCode);
                if (approver == manager)
                {
                    // After the manager step the request stays Pending and moves to the director.
                    Assert.Equal($"Pending,{director.id}", await Sql("SELECT CONCAT(status, ',', pending_at) FROM Evaluation_Requests WHERE user_id = @id", user.id));
                }
            }

            var own = await _api.SignIn(user.email, ApiFixture.AdminPassword);
            // After both steps the user sees one Approved Manual request in January 2030 with
            // pending_at cleared.
            var mine = JArray.Parse(await own.GetStringAsync("api/v1/Evaluation?status=Approved&searchQuery=Manual&_date_from=2030-01-01&_date_to=2030-01-31"));
            Assert.Single(mine);
            Assert.Null((int?)mine[0]["pending_at"]);
            Assert.Empty(JArray.Parse(await own.GetStringAsync("api/v1/Evaluation?status=Pending")));
        }

        [Fact]
        public async Task Template_answers_are_stored_and_reported()
        {
            var (flow, manager, director) = await Chain();
            var user = await NewUser(2, flow, 60);
            var admin = await _api.SignIn();
            await admin.PostAsync($"api/v1/Evaluation/SaveCustomEvaluation?user_id={user.id}&evaluation_date=2030-02-01", null);
            // A random template id in 100000–899999 keeps this test's questions apart from other
            // runs.
            int template = new Random().Next(100000, 900000);
            // Read while the user has only one request, before the June one is added, so this is
            // the February request.
            int requestId = Convert.ToInt32(await Sql("SELECT id FROM Evaluation_Requests WHERE user_id = @id", user.id));
            await admin.PostAsync($"api/v1/Evaluation/SaveCustomEvaluation?user_id={user.id}&evaluation_date=2030-06-01", null);
            await _api.Sql("UPDATE Evaluation_Requests SET evaluation_template_id = @t WHERE id = @id", ("@t", template), ("@id", requestId));
            // One options question with two options worth 3 and 5 points.
            int question = await Scalar("INSERT INTO Evaluation_Templates_Questions (evaluation_template_id, question, type) VALUES (@t, 'Quality', 'options')", ("@t", template));
            await _api.Sql("INSERT INTO Evaluation_Templates_Options (evaluation_template_question_id, option_text, points) VALUES (@q, 'Good', 3), (@q, 'Great', 5)", ("@q", question));

            var questions = JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/GetRequestQuestions?requestID={requestId}"));
            Assert.Equal("Quality", (string)questions.Single()["question"]);
            Assert.Equal(new[] { 3, 5 }, questions[0]["question_option"].Select(o => (int)o["points"]));
            // A request id that does not exist returns 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await admin.GetAsync($"api/v1/Evaluation/GetRequestQuestions?requestID={int.MaxValue}")).StatusCode);

            var client = await _api.SignIn(manager.email, ApiFixture.AdminPassword);
            int approval = Convert.ToInt32(await Sql("SELECT id FROM Evaluation_Request_Approvals WHERE evaluation_request_id = @id AND is_pending = 1", requestId));
            // The manager answers the one question with 5 of 5 points.
            var result = JObject.Parse(await (await client.PostAsJsonAsync("api/v1/Evaluation/PendingEvaluationTemplate", new
            {
                evaluation_approval_id = approval,
                user_id = user.id,
                total_questions_count = 1,
                answered_questions_count = 1,
                given_questions_total_marks = 5,
                given_points = 5,
                points_average = 5,
                answers = "[5]"
            })).Content.ReadAsStringAsync());
            Assert.Equal("Pending", (string)result["status"]);
            Assert.Equal(director.email, (string)result["pending_at"]);
            // pending_at and approved_by carry the approvers' emails in this reply.
            Assert.Equal(manager.email, (string)result["approved_by"]);
            var stored = result["template_questions"].Single();
            Assert.Equal(5.0, (double)stored["points_average"]);

            var approved = JObject.Parse(await admin.GetStringAsync($"api/v1/Evaluation/GetApprovedRequestResult?resultID={(int)stored["id"]}"));
            // answers comes back as the same string that was posted.
            Assert.Equal("[5]", (string)approved["answers"]);

            var report = JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/Report?_users={user.id}&_request_status=Pending&_request_type=Manual&_departments=1&_location=1&_date_from=2030-02-01&_date_to=2030-02-01"));
            // Only the February request falls in the date range, so total_records is 1.
            Assert.Equal(1, (int)report.Single()["total_records"]);
            Assert.Equal(user.email, (string)report[0]["user_name"]);
            Assert.Empty(JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/Report?_users={user.id}&_request_status=Approved")));
        }

        [Fact]
        public async Task Categories_and_immediate_evaluations()
        {
            var admin = await _api.SignIn();
            // other is name plus "b", so both come from the same random stem.
            string name = "Cat" + Guid.NewGuid().ToString("N")[..8], other = name + "b";
            Assert.Equal(200, (int)JObject.Parse(await (await admin.PostAsync($"api/v1/Evaluation/CreateCategory?name={name}", null)).Content.ReadAsStringAsync())["status"]);
            // The upper-cased name is refused as a duplicate, so names are compared without regard
            // to case.
            Assert.Equal(400, (int)JObject.Parse(await (await admin.PostAsync($"api/v1/Evaluation/CreateCategory?name={name.ToUpper()}", null)).Content.ReadAsStringAsync())["status"]);
            await admin.PostAsync($"api/v1/Evaluation/CreateCategory?name={other}", null);
            var categories = JArray.Parse(await admin.GetStringAsync("api/v1/Evaluation/CategoryList"));
            int id = (int)categories.Single(c => (string)c["name"] == name)["id"], otherId = (int)categories.Single(c => (string)c["name"] == other)["id"];
            // Renaming to another category's name is refused with 400.
            Assert.Equal(400, (int)JObject.Parse(await (await admin.PutAsync($"api/v1/Evaluation/UpdateCategory?id={id}&name={other}", null)).Content.ReadAsStringAsync())["status"]);
            Assert.Equal(200, (int)JObject.Parse(await (await admin.PutAsync($"api/v1/Evaluation/UpdateCategory?id={id}&name={name}x", null)).Content.ReadAsStringAsync())["status"]);
            // Deletion uses PUT; the category then drops out of CategoryList.
            await admin.PutAsync($"api/v1/Evaluation/DeleteCategory?id={otherId}", null);
            categories = JArray.Parse(await admin.GetStringAsync("api/v1/Evaluation/CategoryList"));
            Assert.Contains(categories, c => (string)c["name"] == name + "x");
            Assert.DoesNotContain(categories, c => (int)c["id"] == otherId);

            var user = await NewUser(2, null, 60);
            var peer = await NewUser(2, null, 60);
            // The route spelling AddImmediateEvalauation is what the API exposes.
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("api/v1/Evaluation/AddImmediateEvalauation", new { user_id = user.id, score = 4, reason = "helped", category_id = id })).StatusCode);
            var listed = JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/GetAllUserforImmediateEvaluation?_users={user.id},{peer.id}&_user_status=1"));
            // total_records is read from the first row and counts both listed users.
            Assert.Equal(2, (int)listed[0]["total_records"]);
            var evaluation = listed.Single(u => (int)u["user_id"] == user.id)["immediate_evaluations"].Single();
            // The evaluation shows the category's current name after the rename.
            Assert.Equal(name + "x", (string)evaluation["category_name"]);
            Assert.Single(JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/GetAllUserforScheduleEvaluation?_users={user.id}")));

            var self = await _api.SignIn(user.email, ApiFixture.AdminPassword);
            var seen = JArray.Parse(await self.GetStringAsync("api/v1/Evaluation/GetAllUserforImmediateEvaluation?pageSize=100"));
            // A role 2 user listing immediate evaluations sees only their own row.
            Assert.Equal(user.id, (int)seen.Single()["user_id"]);

            // The message text is matched exactly as the API words it.
            Assert.Contains("grater than zero", await (await admin.PutAsync("api/v1/Evaluation/DeleteImmediateEvaluation?id=0", null)).Content.ReadAsStringAsync());
            Assert.Contains("No Record Found", await (await admin.PutAsync("api/v1/Evaluation/DeleteImmediateEvaluation?id=2147483000", null)).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"api/v1/Evaluation/DeleteImmediateEvaluation?id={(int)evaluation["id"]}", null)).StatusCode);
            listed = JArray.Parse(await admin.GetStringAsync($"api/v1/Evaluation/GetAllUserforImmediateEvaluation?_users={user.id}"));
            // After deletion the user still appears, with an empty evaluation list.
            Assert.Empty(listed[0]["immediate_evaluations"]);
        }
    }
}
