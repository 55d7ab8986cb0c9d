/*
 * Integration tests that drive the web API over HTTP through a shared ApiFixture. They cover
 * departments, locations, miscellaneous lists and Excel export, quick filters, time-off policies,
 * monitoring and schedule settings, and document archiving. Each test signs in, seeds rows through
 * raw SQL or API calls, then checks both response bodies and database state through the fixture's
 * Sql helper. Every name a test creates carries the per-instance tag n, so tests in the "api"
 * collection can share one database without colliding. Rows placed in company_key 2 stand for
 * another tenant and are expected to stay invisible or untouched by company 1 callers.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class OrganisationTests
    {
        /// <summary>
        /// Base64 image content used as a valid upload; tests compare returned images and
        /// downloaded file bytes against it.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==";
        private const string Dp = "api/v1/Department/", Lc = "api/v1/Location/", Ms = "api/v1/Miscellaneous/";
        private readonly ApiFixture _api;
        /// <summary>
        /// Eight hex characters of a fresh GUID. xUnit builds a new instance for each test, so
        /// every test gets its own tag for names and emails.
        /// </summary>
        private readonly string n = Guid.NewGuid().ToString("N")[..8];

        public OrganisationTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Runs SQL through the fixture with named parameters given as (name, value) pairs and
        /// returns the single result value.
        /// </summary>
        private Task<object> Sql(string sql, params (string, object)[] p) => _api.Sql(sql, p);

        /// <summary>
        /// Converts the result to int. Inserts append "SELECT LAST_INSERT_ID()" so that this
        /// returns the new key.
        /// </summary>
        private async Task<int> Int(string sql, params (string, object)[] p) => Convert.ToInt32(await Sql(sql, p));

        /// <summary>
        /// GetStringAsync throws on a non-success status, so Get also acts as a success check
        /// before parsing.
        /// </summary>
        private static async Task<JToken> Get(HttpClient c, string url) => JToken.Parse(await c.GetStringAsync(url));

        /// <summary>
        /// Reads the body whatever the HTTP status, for endpoints that report refusal through a
        /// statusCode or status field inside the JSON.
        /// </summary>
        private static async Task<JToken> Json(Task<HttpResponseMessage> r) => JToken.Parse(await (await r).Content.ReadAsStringAsync());

        /// <summary>
        /// The department and location are also written as strings into user_department and
        /// user_location. A Flexible schedule with a daily limit of 6 is added, and the
        /// schedule-settings test later reads it back as the starting type.
        /// </summary>
        private async Task<int> NewUser(string name, int role, int dep, int location = 1)
        {
            int id = await _api.AddUser(name + "@example.com", role, dep, ("user_department", dep.ToString()), ("user_location", location.ToString()));
            await Sql("INSERT INTO Schedules (user_id, company_id, schedule_type, schedule_daily_limit) VALUES (@u, 1, 'Flexible', 6)", ("@u", id));
            return id;
        }

        /// <summary>
        /// The create response isn't read, so the id is looked up by name. This depends on the name
        /// being unique, which the tag ensures.
        /// </summary>
        private async Task<int> NewDep(HttpClient c, string name)
        {
            await c.PostAsJsonAsync(Dp + "CreateDepartment", new { name, location = "Head Office", manager = "Ann" });
            return await Int("SELECT department_id FROM Departments WHERE department_name = @n", ("@n", name));
        }

        [Fact]
        public async Task Department_create_update_list_delete()
        {
            // With no email given, SignIn returns the client the tests use as the administrator.
            var c = await _api.SignIn();
            // dep carries the bare tag; alt is its "A"-prefixed twin, used later as the transfer
            // target.
            int dep = await NewDep(c, n), alt = await NewDep(c, "A" + n);
            // An upper-cased copy of an existing name must still clash, so the duplicate check
            // ignores case. The refusal arrives as statusCode 400 inside the body.
            Assert.Equal(400, (int)(await Json(c.PostAsJsonAsync(Dp + "CreateDepartment", new { name = n.ToUpper() })))["statusCode"]);
            await c.PutAsJsonAsync(Dp + "UpdateDepartment", new { department_id = dep, name = n + "X", location = "Head Office", manager = "Zed" });
            // The rename is logged with old and new names. For a tag ab12cd34 the notes read "old:
            // 'ab12cd34', new: 'ab12cd34X'".
            Assert.Equal($"old: '{n}', new: '{n}X'", await Sql("SELECT notes FROM Logs WHERE action = 'UpdateDepartment' AND entity_id = @d", ("@d", dep)));
            int user = await NewUser("u" + n, 2, dep);
            // In MySQL a multi-row INSERT sets LAST_INSERT_ID to the first row's id, so foreign is
            // company 2's "F" department. "G" exists so that the later rename has something to
            // collide with.
            int foreign = await Int("INSERT INTO Departments (department_name, company_key) VALUES (@f, 2), (@g, 2); SELECT LAST_INSERT_ID()", ("@f", "F" + n), ("@g", "G" + n));
            // Names only need to be unique within a company: company 1 may create "F"+n and rename
            // it to "G"+n even though company 2 holds both names.
            Assert.Equal(200, (int)(await Json(c.PostAsJsonAsync(Dp + "CreateDepartment", new { name = "F" + n })))["statusCode"]);
            int own = await Int("SELECT department_id FROM Departments WHERE department_name = @n AND company_key = 1", ("@n", "F" + n));
            Assert.Equal(200, (int)(await Json(c.PutAsJsonAsync(Dp + "UpdateDepartment", new { department_id = own, name = "G" + n })))["statusCode"]);
            // The location 1 list must leave out company 2's "F" department. Company 1's own "F"
            // has already been renamed to "G".
            Assert.DoesNotContain("F" + n, await c.GetStringAsync(Dp + "location/1"));
            // A role with no permission rows at all. A user holding it must still see their own
            // department, alt, in the location list.
            int bare = await Int("INSERT INTO Roles (name, tenant_id) VALUES (@n, 1); SELECT LAST_INSERT_ID()", ("@n", "B" + n));
            await NewUser("b" + n, bare, alt);
            Assert.Contains("A" + n, await (await _api.SignIn($"b{n}@example.com")).GetStringAsync(Dp + "location/1"));

            // Only the renamed department matches n+"X", so the page holds one record with the
            // updated manager Zed and the single user added.
            var list = await Get(c, Dp + $"DepartmentListing?pageNo=1&pageSize=5&searchQuery={n}X");
            Assert.Equal((1, "Zed", 1), ((int)list["total_records"], (string)list["data"][0]["manager"], (int)list["data"][0]["total_users"]));
            Assert.Contains("A" + n, await c.GetStringAsync(Dp + "all"));

            // An alternative department from another company is refused with 404, and nothing is
            // moved.
            Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync(Dp + $"DeleteDepartment?depId={dep}&altDepId={foreign}")).StatusCode);
            // A valid alternative takes over the deleted department's users, which the
            // User_Departments lookup confirms.
            await c.DeleteAsync(Dp + $"DeleteDepartment?depId={dep}&altDepId={alt}");
            Assert.Equal(alt, await Int("SELECT depid FROM User_Departments WHERE uid = @u", ("@u", user)));
        }

        [Fact]
        public async Task Custom_access_scopes_departments_users_hierarchy_and_delete()
        {
            var admin = await _api.SignIn();
            int own = await NewDep(admin, "O" + n), granted = await NewDep(admin, "G" + n);
            // A fresh role gets read rights with 'Custom' access on every permission. It also gets
            // custom grants for permissions 6 and 2 on granted and for 5 on own. The permission 6
            // grant on own belongs to role 1, not to this role.
            int role = await Int("INSERT INTO Roles (name, tenant_id) VALUES (@n, 1); SELECT LAST_INSERT_ID()", ("@n", n));
            await Sql(@"INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, access_level, tenant_id) SELECT @r, module_id, id, 1, 'Custom', 1 FROM Permissions;
                INSERT INTO Role_Custom_Permissions (role_id, permission_id, entity_id) VALUES (@r, 6, @g), (@r, 2, @g), (1, 6, @o), (@r, 5, @o);", ("@r", role), ("@g", granted), ("@o", own));
            int self = await NewUser("z" + n, role, own), seen = await NewUser("g" + n, 2, granted), manager = await NewUser("h" + n, 1, own);
            var c = await _api.SignIn($"z{n}@example.com");

            // The department list follows this role's permission 6 grants, so granted appears
            // while the caller's own department does not.
            var deps = (await Get(c, Dp + "location/1")).Select(d => (int)d["id"]).ToList();
            Assert.Contains(granted, deps);
            Assert.DoesNotContain(own, deps);
            // The Users list is scoped by a role_permission id. The expected result is the caller
            // plus the user in granted; the role 1 user in own is left out even though the caller
            // also sits in own.
            int rp = await Int("SELECT id FROM Role_Permissions WHERE role_id = @r AND permission_id = 2", ("@r", role));
            Assert.Equal(new[] { self, seen }, (await Get(c, Ms + $"Users?rolePermissionId={rp}")).Select(u => (int)u["user_id"]).Order());

            // Deleting a department outside the caller's scope is answered with 404 inside the
            // body.
            Assert.Equal(404, (int)(await Json(c.DeleteAsync(Dp + $"DeleteDepartment?depId={own}&altDepId={granted}")))["statusCode"]);

            // With a page size of 1 there are two records, and page 2 holds the caller. The
            // caller's only listed manager is the role 1 user of the same department.
            var page = await Get(c, Dp + "GetHierarchy?pageNo=2&pageSize=1");
            Assert.Equal((2, self), ((int)page["total_records"], (int)page["data"][0]["user_id"]));
            Assert.Equal(new[] { manager }, page["data"][0]["managers"].Select(m => (int)m["user_id"]));
            Assert.Equal(HttpStatusCode.InternalServerError, (await c.GetAsync(Dp + "GetHierarchy?pageSize=-1")).StatusCode);
        }

        [Fact]
        public async Task Location_and_its_department_endpoints()
        {
            var c = await _api.SignIn();
            var photo = new { content = Png, ext = "image/png" };
            // bad carries a short base64 payload declared as image/png. A create that includes it
            // is refused with 400, while photo is accepted.
            var bad = new { content = "eA==", ext = "image/png" };
            int other = await Int("INSERT INTO Locations (location_name, company_key) VALUES (@n, 2); SELECT LAST_INSERT_ID()", ("@n", n));
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync(Lc + "CreateLocation", new { location_name = n, photos = new[] { bad } })).StatusCode);
            // Payroll, schedule and PVT settings are sent as nested objects and come back
            // flattened into the details record.
            var body = new { location_name = n, payroll = new { payroll_period = "Monthly" }, schedule = new { schedule_daily_limit = 7 }, pvt = new { pvt_hrs = 80 }, photos = new[] { photo }, video_thumbnail = photo };
            // The create call answers with the new location's id in its body.
            int id = (int)(await Json(c.PostAsJsonAsync(Lc + "CreateLocation", body)))["id"];
            var details = await Get(c, Lc + $"GetLocationDetails?id={id}");
            var r = details["record"];
            Assert.Equal((7.0, 80.0, "Monthly"), ((double)r["schedule_daily_limit"], (double)r["pvt_hrs"], (string)r["payroll_period"]));
            // Each stored image comes back as its MIME type, then ";base64,", then the data, so
            // the prefix matches the start of Png.
            Assert.StartsWith("image/png;base64,iVBORw0KGgo", (string)details["images"][0]);

            // The first update renames the location to n+"B", sets PST hours and sends two photos
            // without a thumbnail.
            var update = new { location_name = n + "B", pst = new { pst_hrs = 9 }, photos = new[] { photo, photo } };
            await c.PutAsJsonAsync(Lc + $"UpdateLocation?locationId={id}", update);
            // The second update carries the bad photo. Afterwards two images, an empty thumbnail
            // and pst_hrs 9 remain, and the listing below still finds the "B" name, so this update
            // changed nothing.
            await c.PutAsJsonAsync(Lc + $"UpdateLocation?locationId={id}", new { location_name = n, photos = new[] { bad } });
            details = await Get(c, Lc + $"GetLocationDetails?id={id}");
            Assert.Equal((2, "", 9.0), (details["images"].Count(), (string)details["thumbnail"], (double)details["record"]["pst_hrs"]));

            // Places a user in department 1 at the new location, giving it one active user.
            int user = await NewUser("l" + n, 2, 1, id);
            Assert.Equal(1, (int)(await Get(c, Lc + $"LocationListing?searchQuery={n}B")).Single()["total_active_users"]);
            Assert.Equal(1, (int)(await Get(c, Lc + "GetListOfLocations")).Single(l => (int)l["id"] == id)["users"]);
            // An alternative location from company 2 is refused with 400. With location 1 the user
            // is moved, and user_location is stored as the string "1".
            Assert.Equal(HttpStatusCode.BadRequest, (await c.DeleteAsync(Lc + $"DeleteLocation?locationId={id}&altLocationId={other}")).StatusCode);
            await c.DeleteAsync(Lc + $"DeleteLocation?locationId={id}&altLocationId=1");
            Assert.Equal("1", await Sql("SELECT user_location FROM Users WHERE user_id = @u", ("@u", user)));

            // These location-scoped department endpoints take their arguments from the query
            // string and send no body.
            await c.PostAsync(Lc + $"CreateDepartment?name=L{n}", null);
            int dep = await Int("SELECT department_id FROM Departments WHERE department_name = @n", ("@n", "L" + n));
            await c.PutAsync(Lc + $"UpdateDepartment?depId={dep}&name=R{n}", null);
            int foreign = await Int("INSERT INTO Departments (department_name, company_key) VALUES (@n, 2); SELECT LAST_INSERT_ID()", ("@n", "K" + n));
            // Creating "K"+n in company 1 succeeds, with status 200 in the body, even though
            // company 2 already has a department of that name.
            Assert.Equal(200, (int)(await Json(c.PostAsync(Lc + $"CreateDepartment?name=K{n}", null)))["status"]);
            // The rename and delete aimed at company 2's department must leave it untouched.
            // CONCAT gives its name followed by is_deleted 0, for example "Kab12cd340".
            await c.PutAsync(Lc + $"UpdateDepartment?depId={foreign}&name=Z{n}", null);
            await c.DeleteAsync(Lc + $"DeleteDepartment?depId={foreign}&altDepId=1");
            Assert.Equal("K" + n + "0", await Sql("SELECT CONCAT(department_name, is_deleted) FROM Departments WHERE department_id = @d", ("@d", foreign)));
            // A foreign alternative is refused with 404. With department 1 the delete is soft: the
            // row stays, keeps its rename to "R"+n and gets is_deleted 1.
            Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync(Lc + $"DeleteDepartment?depId={dep}&altDepId={foreign}")).StatusCode);
            await c.DeleteAsync(Lc + $"DeleteDepartment?depId={dep}&altDepId=1");
            Assert.Equal("R" + n + "1", await Sql("SELECT CONCAT(department_name, is_deleted) FROM Departments WHERE department_id = @d", ("@d", dep)));
        }

        [Fact]
        public async Task Miscellaneous_lists_export_and_filters()
        {
            var c = await _api.SignIn();
            // user sits in the new department and other in department 1. Later, other owns a quick
            // filter that the caller must not read.
            int dep = await NewDep(c, "M" + n), user = await NewUser("m" + n, 2, dep), other = await NewUser("q" + n, 2, 1);
            // rp is role 1's row for permission 2, the scope the Users and Locations lists are
            // asked for.
            int rp = await Int("SELECT id FROM Role_Permissions WHERE role_id = 1 AND permission_id = 2");
            // Search text and department filter together narrow Users to exactly the one tagged
            // user.
            Assert.Equal(user, (int)(await Get(c, Ms + $"Users?rolePermissionId={rp}&searchQuery=m{n}&departmentIds={dep}")).Single()["user_id"]);
            Assert.Contains(await Get(c, Ms + $"Locations?rolePermissionId={rp}"), l => (int)l["location_id"] == 1);
            Assert.Contains(await Get(c, Ms + "Location/1/Departments"), d => (int)d["id"] == dep);
            // A location and a department in company 2, with a company 2 user in them. Neither may
            // surface through company 1's calls.
            int loc = await Int("INSERT INTO Locations (location_name, company_key) VALUES ('F', 2); SELECT LAST_INSERT_ID()");
            int fd = await Int("INSERT INTO Departments (department_name, company_key) VALUES ('F', 2); SELECT LAST_INSERT_ID()");
            await _api.AddUser("f" + n + "@example.com", 1, null, ("company_key", 2), ("user_location", loc.ToString()), ("user_department", fd.ToString()));
            Assert.Empty(await Get(c, Ms + $"Location/{loc}/Departments"));
            Assert.DoesNotContain(await Get(c, Ms + $"Locations?rolePermissionId={rp}"), l => (int)l["location_id"] == loc);

            // H builds one header cell. Its key is the lower-cased title, which names the property
            // read from each data row; for example, "Hours" reads hours.
            object H(string t, int colspan) => new { title = t, colspan, key = t.ToLower() };
            // Two header rows: "Group" spans two columns above "Name" and "Hours". One data row
            // follows.
            var export = new { headers = new[] { new[] { H("Group", 2) }, new[] { H("Name", 1), H("Hours", 1) } }, data = new[] { new { name = "Al", hours = 7.5 } } };
            var response = await c.PostAsJsonAsync(Ms + "ExportDatatoExcel", export);
            var sheet = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
            string Cell(int r, int col) => sheet.GetRow(r).GetCell(col).StringCellValue;
            // Every cell is written as text, so 7.5 comes back as the string "7.5". The data row
            // is the third row, below both header rows.
            Assert.Equal(("Group", "Name", "Hours", "Al", "7.5"), (Cell(0, 0), Cell(1, 0), Cell(1, 1), Cell(2, 0), Cell(2, 1)));
            // The colspan of 2 on "Group" becomes the merged range A1:B1.
            Assert.Equal("A1:B1", sheet.GetMergedRegion(0).FormatAsString());

            // Six quick filters for a feature named after the tag, created in order n1 to n6.
            for (int i = 1; i <= 6; i++)
            {
                await c.PostAsJsonAsync("api/v1/Filters", new { name = "n" + i, feature = n, children = "{\"i\":" + i + "}" });
            }
            var filters = await Get(c, Ms + $"QuickFilters?feature={n}");
            // QuickFilters returns only the latest five, in creation order, so n1 drops out.
            Assert.Equal(new[] { "n2", "n3", "n4", "n5", "n6" }, filters.Select(f => (string)f["name"]));
            // Fetching a single filter returns its children string exactly as stored.
            Assert.Equal("{\"i\":6}", await c.GetStringAsync($"api/v1/Filters?filterId={filters.Last()["id"]}"));
            // A filter owned by another user is answered with 404 for this caller.
            int id = await Int("INSERT INTO Quick_Filters (user_id, name) VALUES (@u, 'x'); SELECT LAST_INSERT_ID()", ("@u", other));
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"api/v1/Filters?filterId={id}")).StatusCode);
        }

        [Fact]
        public async Task Export_writes_every_data_row_and_refuses_a_report_it_cannot_write()
        {
            var c = await _api.SignIn();
            var data = new[] { new { name = "Al" }, new { name = "Bo" }, new { name = "Cy" } };
            // One header row with a single Name column, above three data rows.
            var response = await c.PostAsJsonAsync(Ms + "ExportDatatoExcel", new { headers = new[] { new[] { new { title = "Name", colspan = 1, key = "name" } } }, data });
            var sheet = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
            // The null-conditional on GetRow turns a missing row into a mismatch instead of an
            // exception. Rows 1 to 3 must hold the three names in order.
            Assert.Equal(new[] { "Name", "Al", "Bo", "Cy" }, Enumerable.Range(0, 4).Select(r => sheet.GetRow(r)?.GetCell(0).StringCellValue));
            // With no header rows, the same data is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync(Ms + "ExportDatatoExcel", new { headers = Array.Empty<object>(), data })).StatusCode);
        }

        [Fact]
        public async Task Time_off_policies_fall_back_department_location_company()
        {
            var admin = await _api.SignIn();
            // A new time-off type keeps this test's policies apart from others when listing by
            // type.
            int type = await Int("INSERT INTO Time_Off_Types (name) VALUES (@n); SELECT LAST_INSERT_ID()", ("@n", n));
            int loc = await Int("INSERT INTO Locations (location_name, company_key) VALUES (@n, 1); SELECT LAST_INSERT_ID()", ("@n", n));
            int dep = await NewDep(admin, "P" + n);
            // The user sits in both dep and loc, so either policy below could apply to them.
            await NewUser("p" + n, 2, dep, loc);
            const string P = "api/v1/Policies/TimeOffPolicy/";
            // One policy is assigned to the department, the other to the location.
            await admin.PostAsJsonAsync(P + "CreatePolicy", new { policy = new { time_off_type_id = type, name = "D" }, assigned_departments = dep.ToString() });
            await admin.PostAsJsonAsync(P + "CreatePolicy", new { policy = new { time_off_type_id = type, name = "L" }, assigned_locations = loc.ToString() });
            var policies = await Get(admin, P + $"GetPolicies?timeOffTypeId={type}");
            // GetPolicies lists in creation order, so index 0 is the department policy. Index 1 is
            // the location policy, whose assigned_departments is empty.
            Assert.Equal(new[] { dep.ToString(), "" }, policies.Select(p => (string)p["assigned_departments"]));
            int byDep = (int)policies[0]["policy"]["id"], byLoc = (int)policies[1]["policy"]["id"];
            // The trailing comma prevents a prefix match: for type 12, a record with id 123 must
            // not pass.
            Assert.Contains($"\"id\":{type},", await admin.GetStringAsync(P + "GetTimeOffTypes"));
            Assert.Contains($"\"location_id\":{loc},", await admin.GetStringAsync(P + "GetLocations"));

            var c = await _api.SignIn($"p{n}@example.com");
            // Mine lists the user's policies as (id, rendering_for) pairs, sorted so that
            // comparisons don't depend on response order.
            async Task<List<(int, string)>> Mine() => (await Get(c, P + "GetUserPolicies")).Select(p => ((int)p["id"], (string)p["rendering_for"])).OrderBy(p => p).ToList();
            // A department match hides the location policy entirely: only byDep is offered, marked
            // "Department".
            Assert.Equal(new[] { (byDep, "Department") }, await Mine());
            // Moving byDep to the location and clearing its departments makes both policies apply
            // through the location.
            await admin.PutAsJsonAsync(P + "UpdatePolicy", new { policy = new { id = byDep, time_off_type_id = type, name = "D2" }, assigned_locations = loc.ToString(), assigned_departments = "" });
            Assert.Equal(new[] { (byDep, "Location"), (byLoc, "Location") }, await Mine());

            await admin.DeleteAsync(P + $"DeletePolicy?id={byDep}");
            await admin.DeleteAsync(P + $"DeletePolicy?id={byLoc}");
            // After both deletions, only AllCompany policies remain, and neither deleted id is
            // among them.
            Assert.DoesNotContain(await Mine(), p => p.Item2 != "AllCompany" || p.Item1 == byDep || p.Item1 == byLoc);
        }

        [Fact]
        public async Task Time_off_policies_need_rights_and_company_policies_are_the_unassigned()
        {
            var admin = await _api.SignIn();
            int type = await Int("INSERT INTO Time_Off_Types (name) VALUES (@n); SELECT LAST_INSERT_ID()", ("@n", n));
            int loc = await Int("INSERT INTO Locations (location_name, company_key) VALUES (@n, 1); SELECT LAST_INSERT_ID()", ("@n", n));
            int other = await NewDep(admin, "R" + n);
            await NewUser("q" + n, 2, await NewDep(admin, "Q" + n), loc);
            const string P = "api/v1/Policies/TimeOffPolicy/";
            // "Free" has no assignment, so it counts as a company policy. "Other" goes to a
            // department the user is not in.
            await admin.PostAsJsonAsync(P + "CreatePolicy", new { policy = new { time_off_type_id = type, name = "Free" } });
            await admin.PostAsJsonAsync(P + "CreatePolicy", new { policy = new { time_off_type_id = type, name = "Other" }, assigned_departments = other.ToString() });
            // In creation order, ids[0] is Free and ids[1] is Other.
            int[] ids = (await Get(admin, P + $"GetPolicies?timeOffTypeId={type}")).Select(p => (int)p["policy"]["id"]).ToArray();

            var c = await _api.SignIn($"q{n}@example.com");
            // The user is offered the unassigned policy but not the one for another department.
            var mine = (await Get(c, P + "GetUserPolicies")).Select(p => (int)p["id"]).ToList();
            Assert.Contains(ids[0], mine);
            Assert.DoesNotContain(ids[1], mine);
            // A role 2 user gets 403 on create, update and delete.
            Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync(P + "CreatePolicy", new { policy = new { time_off_type_id = type, name = "Mine" } })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await c.PutAsJsonAsync(P + "UpdatePolicy", new { policy = new { id = ids[1], time_off_type_id = type, name = "Mine" } })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await c.DeleteAsync(P + $"DeletePolicy?id={ids[1]}")).StatusCode);
            // The admin's list still shows the two original names, so none of the refused calls
            // wrote anything.
            Assert.Equal(new[] { "Free", "Other" }, (await Get(admin, P + $"GetPolicies?timeOffTypeId={type}")).Select(p => (string)p["policy"]["name"]));
        }

        [Fact]
        public async Task Monitoring_and_schedule_settings_filter_update_log()
        {
            var c = await _api.SignIn();
            int dep = await NewDep(c, "S" + n), user = await NewUser("s" + n, 2, dep);
            // The filter query shared by the monitoring and schedule lists: this user, location 1,
            // the new department and status 1.
            string filter = $"?_users={user}&_location=1&_departments={dep}&_user_status=1";
            const string M = "api/v1/MonitoringSettings/", W = "api/v1/WorkScheduleSettings/";
            Assert.Equal(user, (int)(await Get(c, M + "GetUserMonitoringSettings" + filter)).Single()["user_id"]);
            int role = await Int("INSERT INTO Roles (name, tenant_id) VALUES (@n, 1); SELECT LAST_INSERT_ID()", ("@n", "M" + n));
            // Role M may update with Department access on permission 2 of module 2. Its holder
            // sits in department 1, not in the target's department.
            await Sql("INSERT INTO Role_Permissions (role_id, module_id, permission_id, `update`, access_level, tenant_id) VALUES (@r, 2, 2, 1, 'Department', 1)", ("@r", role));
            await NewUser("r" + n, role, 1);
            int foreign = await _api.AddUser($"f{n}@example.com", 1, null, ("company_key", 2));
            // Three refused updates, each expected to return 400: the target updating themselves,
            // the Department-scoped user reaching outside their department, and the admin reaching
            // a company 2 user.
            foreach (var (who, id) in new[] { ("s", user), ("r", user), ("admin", foreign) })
            {
                var caller = who == "admin" ? c : await _api.SignIn($"{who}{n}@example.com");
                Assert.Equal(HttpStatusCode.BadRequest, (await caller.PutAsJsonAsync(M + "UpdateUserMonitoringSettings", new[] { new { user_id = id, screen_shot_interval = 99 } })).StatusCode);
            }
            // A valid update sets a 10 interval and an IP allow list, which the list then returns.
            await c.PutAsJsonAsync(M + "UpdateUserMonitoringSettings", new[] { new { user_id = user, screen_shot_interval = 10, allowed_ips = "10.0.0.1", notes = "n" } });
            var row = (await Get(c, M + "GetUserMonitoringSettings" + filter))[0];
            Assert.Equal((10, "10.0.0.1"), ((int)row["screen_shot_interval"], (string)row["allowed_ips"]));

            Assert.Equal("Flexible", (string)(await Get(c, W + "GetUsers" + filter)).Single()["schedule_type"]);
            // The schedule switches from the Flexible type set up by NewUser to Fixed, with an 8
            // hour limit and a 5 hour minimum.
            await c.PutAsJsonAsync(W + "UpdateUsers", new[] { new { user_id = user, schedule_type = "Fixed", schedule_daily_limit = 8, schedule_min_hrs = "05:00:00", notes = "n" } });
            row = (await Get(c, W + "GetUsers" + filter))[0];
            Assert.Equal(("Fixed", 8.0, "05:00:00"), ((string)row["schedule_type"], (double)row["schedule_daily_limit"], (string)row["schedule_min_hrs"]));
            // Both updates are logged. The interval log reads 0 to 10 and the schedule log
            // Flexible to Fixed, joined on the user.
            Assert.Equal("0>10 Flexible>Fixed", await Sql(@"SELECT CONCAT(a.old_screen_shot_interval, '>', a.new_screen_shot_interval, ' ', b.schedule_type_old, '>', b.schedule_type_new)
                FROM Log_User_Monitoring_Settings_Update a JOIN Log_User_Schedule_Settings_Update b ON b.user_id = a.user_id WHERE a.user_id = @u", ("@u", user)));
        }

        [Fact]
        public async Task Document_archiving_folders_files_and_types()
        {
            var c = await _api.SignIn();
            int user = await NewUser("d" + n, 2, 1);
            const string D = "api/v1/DocumentArchiving/";
            // Creates a Workforce folder for the user with the given name.
            Task<HttpResponseMessage> Folder(string name) => c.PostAsJsonAsync(D + "CreateFolder", new { user_id = user, folder_name = name, folder_category = "Workforce" });
            await Folder("K" + n);
            await Folder("D" + n);
            // A folder name that climbs out of the user's directory is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Folder("../../1/x")).StatusCode);
            // The test reads folders[0] as the K folder and folders[1] as D, in the order they
            // were created.
            var folders = (await Get(c, D + $"GetFolders?user_id={user}")).Select(f => (int)f["id"]).ToList();
            foreach (var t in "AB")
            {
                await c.PostAsJsonAsync(D + "CreateType", new { Type_name = t + n });
            }
            // Only the types ending in the tag are kept: types[0] is A and types[1] is B.
            var types = (await Get(c, D + "GetTypes")).Where(t => ((string)t["type_name"]).EndsWith(n)).Select(t => (int)t["id"]).ToList();

            // The file goes into folder D with type B, and its content is Png.
            await c.PostAsJsonAsync(D + "CreateFile", new { user_id = user, document_name = "Offer", document_type_id = types[1], document_folder_id = folders[1], folder = new { content = Png, ext = "png" } });
            var file = (await Get(c, D + $"GetFiles?user_id={user}")).Single();
            // Downloading by the stored file name returns exactly the decoded Png bytes; an
            // unknown name returns 404.
            Assert.Equal(Convert.FromBase64String(Png), await c.GetByteArrayAsync(D + $"GetFileByName/{user}/{file["file_name"]}"));
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync(D + $"GetFileByName/{user}/none.png")).StatusCode);
            await c.PutAsJsonAsync(D + $"UpdateFile?file_id={file["file_id"]}", new { document_name = "Offer2", document_type_id = types[1] });
            // Deleting type B with A as the alternative re-types the file, so it ends up named
            // Offer2 with type A.
            await c.DeleteAsync(D + $"DeleteGroup?id={types[1]}&alternativeTypeId={types[0]}");
            file = (await Get(c, D + $"GetFiles?user_id={user}")).Single();
            Assert.Equal(("Offer2", types[0]), ((string)file["document_name"], (int)file["document_type_id"]));
            Assert.Equal(1, (int)(await Get(c, D + $"GetUsersData?_users={user}&_location=1&_departments=1")).Single()["total_files"]);

            // Folders live on disk under SrcDir/data/documents/{user}/{category}/{folder name}.
            string root = Path.Combine(ApiFixture.SrcDir, "data/documents", user.ToString(), "Workforce");
            // A stray file in D's directory must follow the folder: after D is deleted into K, the
            // file sits in K's directory and the file row points to K.
            File.WriteAllText(Path.Combine(root, "D" + n, "note.txt"), "x");
            Assert.True((await c.DeleteAsync(D + $"DeleteFolder?id={folders[1]}&alternativeFolderId={folders[0]}")).IsSuccessStatusCode);
            Assert.True(File.Exists(Path.Combine(root, "K" + n, "note.txt")));
            Assert.Equal(folders[0], (int)(await Get(c, D + $"GetFiles?user_id={user}")).Single()["document_folder_id"]);
            await c.DeleteAsync(D + $"DeleteFile?id={file["file_id"]}");
            Assert.Empty(await Get(c, D + $"GetFiles?user_id={user}"));
        }

        [Fact]
        public async Task Document_archiving_filters_types_moves_across_categories_and_keeps_others_out()
        {
            var c = await _api.SignIn();
            int user = await NewUser("e" + n, 2, 1);
            const string D = "api/v1/DocumentArchiving/";
            // One folder and one type per category, each named by the category's first letter plus
            // the tag ("W" or "P").
            foreach (var category in new[] { "Workforce", "Personal" })
            {
                await c.PostAsJsonAsync(D + "CreateFolder", new { user_id = user, folder_name = category[0] + n, folder_category = category });
                await c.PostAsJsonAsync(D + "CreateType", new { Type_name = category[0] + n });
            }
            var folders = (await Get(c, D + $"GetFolders?user_id={user}")).Select(f => (int)f["id"]).ToList();
            var types = (await Get(c, D + "GetTypes")).Where(t => ((string)t["type_name"]).EndsWith(n)).Select(t => (int)t["id"]).ToList();
            // One file per type, both placed in the Workforce folder.
            foreach (var type in types)
            {
                await c.PostAsJsonAsync(D + "CreateFile", new { user_id = user, document_name = "Doc", document_type_id = type, document_folder_id = folders[0], folder = new { content = Png, ext = "png" } });
            }
            // The document_type_id filter returns only the matching file.
            Assert.Equal(types[1], (int)(await Get(c, D + $"GetFiles?user_id={user}&document_type_id={types[1]}")).Single()["document_type_id"]);
            // A file id of 0 matches nothing and is answered with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await c.PutAsJsonAsync(D + "UpdateFile?file_id=0", new { document_name = "x", document_type_id = types[0] })).StatusCode);

            // other is a second role 2 user of company 1; far belongs to company 2.
            int other = await NewUser("f" + n, 2, 1), far = await _api.AddUser("g" + n + "@example.com", 1, null, ("company_key", 2));
            int fileId = await Int("SELECT MIN(id) FROM Document_Archiving_Files WHERE user_id = @u", ("@u", user));
            var o = await _api.SignIn("f" + n + "@example.com");
            var doc = new { user_id = user, document_name = "X", document_type_id = types[0], document_folder_id = folders[0], folder = new { content = Png, ext = "png" } };
            // Builds a Workforce folder body for the given user.
            object Folder(int u) => new { user_id = u, folder_name = "X" + n, folder_category = "Workforce" };
            // All six requests start before the loop awaits them, so they run together. Each must
            // return 403: another user's folder create, file create, update, delete and folder
            // delete, plus the admin creating a folder for a company 2 user.
            foreach (var r in new[] { o.PostAsJsonAsync(D + "CreateFolder", Folder(user)), o.PostAsJsonAsync(D + "CreateFile", doc), c.PostAsJsonAsync(D + "CreateFolder", Folder(far)),
                o.PutAsJsonAsync(D + $"UpdateFile?file_id={fileId}", doc), o.DeleteAsync(D + $"DeleteFile?id={fileId}"), o.DeleteAsync(D + $"DeleteFolder?id={folders[1]}&alternativeFolderId={folders[0]}") })
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await r).StatusCode);
            }
            // `with` copies doc and changes only user_id. The folder still belongs to the first
            // user, so the create is answered with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await o.PostAsJsonAsync(D + "CreateFile", doc with { user_id = other })).StatusCode);
            await o.PostAsJsonAsync(D + "CreateFolder", Folder(other));
            int own = await Int("SELECT id FROM Document_Archiving_Folders WHERE user_id = @u", ("@u", other));
            // An alternative folder owned by a different user is refused with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync(D + $"DeleteFolder?id={folders[1]}&alternativeFolderId={own}")).StatusCode);

            // The owner can list their own two files but gets 403 on user 1's folders, files and
            // downloads.
            var self = await _api.SignIn("e" + n + "@example.com");
            Assert.Equal(2, (await Get(self, D + $"GetFiles?user_id={user}")).Count());
            foreach (var url in new[] { "GetFolders?user_id=1", "GetFiles?user_id=1", "GetFileByName/1/x.png" })
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await self.GetAsync(D + url)).StatusCode);
            }

            string root = Path.Combine(ApiFixture.SrcDir, "data/documents", user.ToString());
            // Deleting the Workforce folder into the Personal one moves its directory contents
            // across categories.
            File.WriteAllText(Path.Combine(root, "Workforce", "W" + n, "note.txt"), "x");
            Assert.True((await c.DeleteAsync(D + $"DeleteFolder?id={folders[0]}&alternativeFolderId={folders[1]}")).IsSuccessStatusCode);
            Assert.True(File.Exists(Path.Combine(root, "Personal", "P" + n, "note.txt")));
        }
    }
}
