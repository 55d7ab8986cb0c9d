using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    /// <summary>
    /// Joining the api collection makes xUnit pass in the one shared ApiFixture and keeps these
    /// tests from running in parallel with the collection's other tests.
    /// </summary>
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFixture _api;

        public AccountTests(ApiFixture api)
        {
            _api = api;
        }

        // A user named name, of the given company and role, whose password is Admin@123 (or the md5 hash given).
        private Task<int> AddUser(string name, int company = 1, int role = 2, string password = ApiFixture.AdminHash, string algo = "bcrypt", bool locked = false)
        {
            return _api.AddUser(name + "@example.com", role, null, ("user_name", name), ("company_key", company), ("user_password", password), ("current_password_algo", algo), ("is_locked", locked));
        }

        private static FormUrlEncodedContent Form(params (string name, string value)[] fields)
        {
            // Fields keep their order, and repeated names are all sent.
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)));
        }

        private static async Task<JToken> Json(HttpResponseMessage response)
        {
            // The body is the assert message, so a failed call shows the server's answer and not
            // only a status.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            string body = await response.Content.ReadAsStringAsync();
            // An empty body gives null rather than a parse error, so calls that answer with
            // nothing can still go through Json for its success check.
            return body == "" ? null : JToken.Parse(body);
        }

        [Fact]
        public async Task Authenticate_gives_a_token_the_other_endpoints_accept()
        {
            var client = await _api.SignIn();
            var me = JObject.Parse(await client.GetStringAsync("api/v1/Me"));
            Assert.Equal("admin@example.com", (string)me["user_email"]);
            Assert.Equal("Administrator", (string)me["role"]["role"]);
            Assert.Equal(8.0, (double)me["daily_limit"]);
            Assert.Equal("Etc/UTC", (string)me["company_timezone"]);
            // COUNT(*) comes back as a long, hence 0L; a boxed int 0 would never equal it.
            Assert.NotEqual(0L, await _api.Sql("SELECT COUNT(*) FROM LoginLogs WHERE login_attempt_value = 'admin@example.com' AND result = 'Success'"));
            // Passes when any module of the admin's role holds permission 39 at access level All.
            Assert.Contains(me["role"]["modules"], m => m["permissions"].Any(p => (int)p["permission_id"] == 39 && (string)p["access_level"] == "All"));
        }

        [Fact]
        public async Task Md5_user_signs_in_while_wrong_passwords_and_locked_users_are_refused()
        {
            await AddUser("md5user", password: "01aaacfa5159477ac1c6c3a1a7b2de18", algo: "md5");
            // Signing in against the md5 hash must succeed and store the password again under
            // bcrypt, which the next line checks; the second sign-in shows the rewritten hash
            // still accepts admin123.
            await _api.SignIn("md5user", "admin123");
            Assert.Equal("bcrypt", await _api.Sql("SELECT current_password_algo FROM Users WHERE user_name = 'md5user'"));
            await _api.SignIn("md5user", "admin123");

            var client = _api.CreateClient();
            var wrong = await client.PostAsJsonAsync("api/v1/AccountManagement/authenticate", new { username = "md5user", password = "nope" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            // The failed attempt is logged under the user's email with the remark Incorrect
            // Password; the unique user name makes this row the only match.
            Assert.Equal("Failed", await _api.Sql("SELECT result FROM LoginLogs WHERE login_attempt_value = 'md5user@example.com' AND remarks = 'Incorrect Password'"));

            await AddUser("lockeduser", locked: true);
            // The right password for a locked user is refused with 400, not the 401 that a wrong
            // password gets.
            var locked = await client.PostAsJsonAsync("api/v1/AccountManagement/authenticate", new { username = "lockeduser", password = "Admin@123" });
            Assert.Equal(HttpStatusCode.BadRequest, locked.StatusCode);
        }

        [Fact]
        public async Task Encryption_feature_puts_the_encrypted_master_key_in_the_token()
        {
            await AddUser("cryptuser", company: 5);
            // Adds a Features row for company 5 in the current year, the company cryptuser belongs
            // to; columns left out take their defaults.
            await _api.Sql("INSERT INTO Features (feature_name, feature_for, year, company_key) VALUES (1, 2, YEAR(NOW()), 5)");
            var response = await _api.CreateClient().PostAsJsonAsync("api/v1/AccountManagement/authenticate", new { username = "cryptuser", password = "Admin@123" });
            // ReadJwtToken only decodes the token without checking its signature, so the claims
            // can be read here without the signing key.
            var token = new JwtSecurityTokenHandler().ReadJwtToken((string)(await Json(response))["token"]);
            string key = token.Claims.First(c => c.Type == "EncryptionKey").Value;
            // FromBase64String throws on text that is not base64, so the test also fails when the
            // claim is not base64; at least 32 decoded bytes are required.
            Assert.True(Convert.FromBase64String(key).Length >= 32);
            Assert.DoesNotContain("master", key);
        }

        [Fact]
        public async Task Impersonate_signs_in_as_the_other_user_and_logs_the_signed_in_one()
        {
            int id = await AddUser("impersonated");
            int me = await AddUser("impersonator", role: 1);
            var client = await _api.SignIn("impersonator", "Admin@123");
            // The body names user_id 1 and the admin's email, yet the log check below expects the
            // rows under the impersonator, the user of the bearer token.
            var response = await client.PostAsJsonAsync("api/v1/AccountManagement/impersonate", new { impersonated_username = "impersonated", impersonated_password = "Admin@123", user_id = 1, user_email = ApiFixture.AdminEmail, companY_key = 1 });
            Assert.Equal(id, (int)(await Json(response))["user_id"]);
            // Two rows: one from the SignIn above and one from the impersonation, both under the
            // impersonator's id and email.
            Assert.Equal(2L, await _api.Sql("SELECT COUNT(*) FROM LoginLogs WHERE user_id = @u AND login_attempt_value = 'impersonator@example.com' AND result = 'Success'", ("@u", me)));
        }

        [Fact]
        public async Task Reset_password_mails_a_code_that_sets_a_new_password_once()
        {
            await AddUser("forgetful");
            var client = _api.CreateClient();
            await Json(await client.PostAsync("api/v1/AccountManagement/ResetPassword?email=forgetful@example.com", null));
            string code = (string)await _api.Sql("SELECT code FROM Save_Codes WHERE email = 'forgetful@example.com'");
            // The mail log collects every mail sent while the tests run, so the asserts look for
            // this recipient and code with Contains.
            string log = File.ReadAllText(Path.Combine(ApiFixture.SrcDir, "data", "mail.log"));
            Assert.Contains("To: forgetful@example.com", log);
            Assert.Contains(code, log);

            await Json(await client.PostAsync("api/v1/AccountManagement/CreatePassword", Form(("code", code), ("password", "Fresh@123"))));
            await _api.SignIn("forgetful", "Fresh@123");
            // The code was used on the line before, so a second use is refused with 400.
            var again = await client.PostAsync("api/v1/AccountManagement/CreatePassword", Form(("code", code), ("password", "Other@123")));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

            // A code whose created_date lies two days back is refused with the plain text Code is
            // Expired.
            await _api.Sql("INSERT INTO Save_Codes (email, code, created_date) VALUES ('forgetful@example.com', 'STALECODE1', NOW() - INTERVAL 2 DAY)");
            var stale = await client.PostAsync("api/v1/AccountManagement/CreatePassword", Form(("code", "STALECODE1"), ("password", "Other@123")));
            Assert.Equal("Code is Expired", await stale.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Users_of_the_company_are_listed_without_passwords_to_those_with_rights()
        {
            // elsewhere sits in company 8 and must not show in the admin's company 1 list, while
            // listless gets the default role 2, which the last assert expects to be refused.
            await AddUser("elsewhere", company: 8);
            await AddUser("listless");
            var users = await Json(await (await _api.SignIn()).GetAsync("api/v1/AccountManagement"));
            Assert.Contains(users, u => (string)u["user_email"] == ApiFixture.AdminEmail);
            Assert.DoesNotContain(users, u => (string)u["user_email"] == "elsewhere@example.com");
            // Every listed user must still carry user_password, but as JSON null.
            Assert.All(users, u => Assert.Equal(JTokenType.Null, u["user_password"].Type));
            var refused = await (await _api.SignIn("listless", "Admin@123")).GetAsync("api/v1/AccountManagement");
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }

        [Fact]
        public async Task Roles_are_added_sorted_updated_and_deleted_within_the_tenant()
        {
            // The owner role and its permission row are written directly, giving t7owner the
            // rights the role calls below need.
            await _api.Sql("INSERT INTO Roles (name, precedence, tenant_id) VALUES ('T7 Owner', 1, 7)");
            int owner = Convert.ToInt32(await _api.Sql("SELECT id FROM Roles WHERE name = 'T7 Owner'"));
            // create, update and delete are reserved words in MySQL, hence the backticks.
            await _api.Sql("INSERT INTO Role_Permissions (role_id, module_id, permission_id, `create`, `update`, `delete`, access_level, tenant_id) VALUES (@r, 2, 3, 1, 1, 1, 'All', 7)", ("@r", owner));
            await AddUser("t7owner", company: 7, role: owner);
            var client = await _api.SignIn("t7owner", "Admin@123");

            // tenant_id 1 is sent, yet the list read next shows the role in tenant 7, the
            // signed-in owner's tenant.
            int added = (int)(await Json(await client.PostAsJsonAsync("api/v1/Role", new { name = "T7 Staff", precedence = 0, tenant_id = 1 })))["id"];
            var roles = await Json(await client.GetAsync("api/v1/Role"));
            // Owner (precedence 1) comes before Staff (0), and once Staff is set to 9 below it
            // leads, so the list puts higher precedence first.
            Assert.Equal(new[] { "T7 Owner", "T7 Staff" }, roles.Select(r => (string)r["name"]));
            // A new role starts with 16 permission rows at access level Self.
            Assert.Equal(16L, await _api.Sql("SELECT COUNT(*) FROM Role_Permissions WHERE role_id = @r AND access_level = 'Self'", ("@r", added)));

            await Json(await client.PutAsJsonAsync("api/v1/Role/Sort", new[] { new { id = added, precedence = 9 } }));
            Assert.Equal("T7 Staff", (string)(await Json(await client.GetAsync("api/v1/Role")))[0]["name"]);

            // The whole role is fetched, permission 6 is switched to Custom with read and
            // department 1, and the edited JSON is sent back with PUT.
            var role = (JObject)await Json(await client.GetAsync($"api/v1/Role/{added}"));
            var departments = role["modules"].SelectMany(m => m["permissions"]).First(p => (int)p["permission_id"] == 6);
            departments["access_level"] = "Custom";
            departments["read"] = true;
            departments["custom_department_ids"] = new JArray(1);
            await Json(await client.PutAsync("api/v1/Role", new StringContent(role.ToString(), System.Text.Encoding.UTF8, "application/json")));
            var custom = await Json(await client.GetAsync($"api/v1/Role/custom/{added}/6"));
            Assert.Equal(1, (int)custom.Single()["entity_id"]);
            // The admin of tenant 1 gets an empty list for the same role and permission, so custom
            // entries stay within tenant 7.
            Assert.Empty(await Json(await (await _api.SignIn()).GetAsync($"api/v1/Role/custom/{added}/6")));

            int staff = await AddUser("t7staff", company: 7, role: added);
            var staffClient = await _api.SignIn("t7staff", "Admin@123");
            // With the staff role, each of these four role calls answers 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await staffClient.PostAsync($"api/v1/Role/delete/{added}/{owner}", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await staffClient.PostAsJsonAsync("api/v1/Role", new { name = "T7 Boss", precedence = 0 })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await staffClient.PutAsJsonAsync("api/v1/Role/Sort", new[] { new { id = added, precedence = 99 } })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await staffClient.PutAsync("api/v1/Role", new StringContent(role.ToString(), System.Text.Encoding.UTF8, "application/json"))).StatusCode);
            // Delete takes the role and then the role its users move to; replacement role 1 lies
            // outside tenant 7 and role 9999 does not exist, and both give 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"api/v1/Role/delete/{added}/1", null)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"api/v1/Role/delete/9999/{owner}", null)).StatusCode);
            await Json(await client.PostAsync($"api/v1/Role/delete/{added}/{owner}", null));
            // After the delete, t7staff has been moved to the owner role, and the tenant's list
            // keeps only the owner.
            Assert.Equal(owner, Convert.ToInt32(await _api.Sql("SELECT role_id FROM Users WHERE user_id = @u", ("@u", staff))));
            Assert.Single(await Json(await client.GetAsync("api/v1/Role")));
        }

        // A 4x4 red PNG, as a client sends photos.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR42mP4z8AARwzEcQCukw/xOF6MEQAAAABJRU5ErkJggg==";

        [Fact]
        public async Task Company_update_saves_photos_that_details_return_as_base64()
        {
            var client = await _api.SignIn();
            var photo = new { content = Png, ext = "image/png" };
            // ext is sent as a MIME type here, and the photo and the thumbnail carry the same PNG.
            await Json(await client.PutAsJsonAsync("api/v1/Company/UpdateCompany", new { company_name = "Example Company", timezone_id = 1, date_time_format = "MM-DD-YYYY h:mm A", photos = new[] { photo }, video_thumbnail_path = photo }));
            var details = await Json(await client.GetAsync("api/v1/Company/GetCompaniesDetails"));
            // Details return each stored image as ext, then ;base64, then the base64 text, so the
            // PNG's own base64 opening reappears.
            Assert.StartsWith("image/png;base64,iVBOR", (string)details["imageadd"].Single());
            Assert.StartsWith("image/png;base64,", (string)details["thumbnail"]);
            Assert.Equal("Etc/UTC", (string)details["timezones"][0]["timezone_value"]);
        }

        [Fact]
        public async Task Profile_is_read_updated_with_a_photo_and_the_password_changed()
        {
            await AddUser("profiled");
            // The department link is written by SQL because the private AddUser passes no
            // department.
            await _api.Sql("INSERT INTO User_Departments (uid, depid) SELECT user_id, 1 FROM Users WHERE user_name = 'profiled'");
            var client = await _api.SignIn("profiled", "Admin@123");
            var profile = await Json(await client.GetAsync("api/v1/UserProfile/GetUserProfileData"));
            // Department 1 and location 1 are expected to read as Administration and Head Office.
            Assert.Equal("Administration", (string)profile["departments"]);
            Assert.Equal("Head Office", (string)profile["location"]);

            // Here ext is a bare extension, unlike the MIME type the company test sends.
            var updated = await client.PutAsJsonAsync("api/v1/UserProfile/UpdateUserProfileData", new { personal_full_name = "Pro Filed", Content = Png, ext = "png" });
            Assert.Equal("INFORMATION UPDATED SUCCESSFULLY", await updated.Content.ReadAsStringAsync());
            Assert.Equal("Pro Filed", await _api.Sql("SELECT new_personal_full_name FROM Log_Update_User_Profile WHERE created_by = (SELECT user_id FROM Users WHERE user_name = 'profiled')"));
            // user_photo holds the name under which GetUserImage returns the uploaded bytes
            // unchanged.
            string photo = (string)await _api.Sql("SELECT user_photo FROM Users WHERE user_name = 'profiled'");
            Assert.Equal(Convert.FromBase64String(Png), await client.GetByteArrayAsync($"api/v1/UserProfile/GetUserImage/{photo}"));
            // An unknown image name answers with the default image file's bytes instead of an
            // error.
            var fallback = await client.GetByteArrayAsync("api/v1/UserProfile/GetUserImage/missing.png");
            Assert.Equal(File.ReadAllBytes(Path.Combine(ApiFixture.SrcDir, "data/users/UserDefaultImage/default.png")), fallback);

            var wrong = await client.PostAsync("api/v1/UserProfile/UpdateUserPassword", Form(("oldPassword", "nope"), ("newPassword", "Next@123")));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            await Json(await client.PostAsync("api/v1/UserProfile/UpdateUserPassword", Form(("oldPassword", "Admin@123"), ("newPassword", "Next@123"))));
            await _api.SignIn("profiled", "Next@123");

            // The stored password is put back to the md5 form while the client keeps its token, so
            // the old-password check is also tried against an md5 hash.
            await _api.Sql("UPDATE Users SET user_password = '01aaacfa5159477ac1c6c3a1a7b2de18', current_password_algo = 'md5' WHERE user_name = 'profiled'");
            wrong = await client.PostAsync("api/v1/UserProfile/UpdateUserPassword", Form(("oldPassword", "nope"), ("newPassword", "Last@123")));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            await Json(await client.PostAsync("api/v1/UserProfile/UpdateUserPassword", Form(("oldPassword", "admin123"), ("newPassword", "Last@123"))));
        }

        [Fact]
        public async Task Me_and_profile_load_for_a_user_without_a_schedule_or_a_known_location()
        {
            await AddUser("unplaced");
            // Location 99 has no match, which Me must answer with an empty user_location;
            // daily_limit is null because this user has no schedule.
            await _api.Sql("UPDATE Users SET user_location = '99' WHERE user_name = 'unplaced'");
            var client = await _api.SignIn("unplaced", "Admin@123");
            var me = await Json(await client.GetAsync("api/v1/Me"));
            Assert.Equal("unplaced@example.com", (string)me["user_email"]);
            Assert.Equal("", (string)me["user_location"]);
            Assert.Equal(JTokenType.Null, me["daily_limit"].Type);
            var profile = await Json(await client.GetAsync("api/v1/UserProfile/GetUserProfileData"));
            Assert.Equal("unplaced", (string)profile["user_name"]);

            await AddUser("companyless", company: 77);
            // Company 77 has no Companies row; the 500 body must not carry the text of a .NET
            // null-reference message.
            var failed = await (await _api.SignIn("companyless", "Admin@123")).GetAsync("api/v1/Me");
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.DoesNotContain("Object reference", await failed.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Unhandled_error_answers_500_with_error_details_in_development_only_and_is_logged()
        {
            // Company 404 names a thumbnail file that does not exist, which makes
            // GetCompaniesDetails fail for this company's user.
            await _api.Sql("INSERT INTO Companies (company_id, company_name, video_thumbnail_path) VALUES (404, 'Lost Thumbnail', 'missing.png')");
            await AddUser("nothumbnail", company: 404);
            var client = await _api.SignIn("nothumbnail", "Admin@123");
            var response = await client.GetAsync("api/v1/Company/GetCompaniesDetails");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var error = JObject.Parse(await response.Content.ReadAsStringAsync());
            // WebApplicationFactory runs in Development by default, and there the body carries
            // error details naming the failing method.
            Assert.Equal("Internal Server Error.", (string)error["Message"]);
            Assert.Contains("GetCompaniesDetails", (string)error["Error"]);
            // The error log file is named by today's date in dd-MM-yy form under
            // wwwroot/ExceptionDetailsFile.
            string log = Path.Combine(ApiFixture.SrcDir, "wwwroot/ExceptionDetailsFile", "ErrorLog_" + DateTime.Today.ToString("dd-MM-yy") + ".txt");
            Assert.Contains("GetCompaniesDetails", File.ReadAllText(log));

            // WithWebHostBuilder starts a second server in Production, disposed at the end of the
            // test, and the first server's token is reused on it.
            using var production = _api.WithWebHostBuilder(b => b.UseEnvironment("Production"));
            var productionClient = production.CreateClient();
            productionClient.DefaultRequestHeaders.Authorization = client.DefaultRequestHeaders.Authorization;
            error = JObject.Parse(await (await productionClient.GetAsync("api/v1/Company/GetCompaniesDetails")).Content.ReadAsStringAsync());
            Assert.Equal("Internal Server Error.", (string)error["Message"]);
            // Production keeps the message but sends Error as null.
            Assert.Equal(JTokenType.Null, error["Error"].Type);
        }
    }
}
