using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    // Starts the program as it is joined (Startup, real MariaDB) on a fresh test database.
    public class ApiFixture : WebApplicationFactory<Startup>
    {
        public const string AdminEmail = "admin@example.com";
        public const string AdminPassword = "Admin@123";
        public const string AdminHash = "$2a$11$b.gmcC3O5VtpYzjbafqE/.knVNmFvswC.bmcgXX6QCXG7lXQBTAUu";
        public static readonly string Database = Environment.GetEnvironmentVariable("TEST_DB") ?? "webapi_test";
        public static readonly string ConnectionString = $"Server=127.0.0.1;Port=3306;Database={Database};User=webapi;Password=webapi;AllowUserVariables=True;TreatTinyAsBoolean=True";
        /// <summary>
        /// Found once by walking up from the test binaries, before the constructor changes the
        /// working directory.
        /// </summary>
        public static readonly string SrcDir = FindSrc();
        /// <summary>
        /// Chosen once, so every server this fixture builds gets the same SMTP port.
        /// </summary>
        public static readonly int SmtpPort = FreePort();

        public ApiFixture()
        {
            // Relative paths such as the mail log then resolve inside src.
            Directory.SetCurrentDirectory(SrcDir);
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_WEBAPI", SrcDir);
            // Removing the Database part lets the connection open while the database is missing:
            // ...Port=3306;Database=webapi_test;User=... becomes ...Port=3306;User=....
            using (var conn = new MySqlConnection(ConnectionString.Replace($"Database={Database};", "")))
            {
                conn.Open();
                new MySqlCommand($"DROP DATABASE IF EXISTS `{Database}`", conn).ExecuteNonQuery();
            }
            StartServer();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(SrcDir);
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DefaultConnection"] = ConnectionString,
                ["Coravel:Mail:Port"] = SmtpPort.ToString()
            }));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back and then released for the
            // program to bind.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindSrc()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Stops at the first ancestor holding src/WebApi.csproj; if none has it, dir becomes
            // null past the root and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "WebApi.csproj")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src");
        }

        public async Task<HttpClient> SignIn(string username = AdminEmail, string password = AdminPassword)
        {
            // Each call makes its own client, so one user's token never reaches another test's
            // client; EnsureSuccessStatusCode throws on a refused sign-in, failing the calling
            // test.
            var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/v1/AccountManagement/authenticate", new { username, password });
            response.EnsureSuccessStatusCode();
            var token = JObject.Parse(await response.Content.ReadAsStringAsync())["token"].ToString();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        // Runs SQL on the test database to set up or read back rows; values go as parameters.
        // Columns left out take their type's default, as in the seed.
        public async Task<object> Sql(string sql, params (string name, object value)[] parameters)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                await conn.OpenAsync();
                // Setting sql_mode to NO_ENGINE_SUBSTITUTION drops strict mode, which is how
                // omitted NOT NULL columns fall back to their defaults.
                var cmd = new MySqlCommand("SET SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'; " + sql, conn);
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                // Gives the first column of the first row returned, such as the id from AddUser's
                // trailing SELECT; statements that return no rows give null.
                return await cmd.ExecuteScalarAsync();
            }
        }

        // Adds an active user of company 1 at location 1 who signs in by email with Admin@123, in the department when one
        // is given; the user's name is the email. Columns given by name override these.
        public async Task<int> AddUser(string email, int role, int? department = null, params (string column, object value)[] columns)
        {
            // Overrides replace these by key, and columns not listed here are appended;
            // ("user_name", "md5user") replaces the email default.
            var values = new Dictionary<string, object> { ["user_name"] = email, ["user_email"] = email, ["user_password"] = AdminHash, ["current_password_algo"] = "bcrypt",
                ["rand_id"] = email, ["status"] = 1, ["company_key"] = 1, ["role_id"] = role, ["user_location"] = "1" };
            foreach (var (column, value) in columns)
            {
                values[column] = value;
            }
            // The column list and the @parameter names come from the same keys, so they line up;
            // Convert.ToInt32 turns LAST_INSERT_ID's value into an int.
            int id = Convert.ToInt32(await Sql($"INSERT INTO Users ({string.Join(", ", values.Keys)}) VALUES ({string.Join(", ", values.Keys.Select(k => "@" + k))}); SELECT LAST_INSERT_ID()",
                values.Select(v => ("@" + v.Key, v.Value)).ToArray()));
            if (department != null)
            {
                await Sql("INSERT INTO User_Departments (uid, depid) VALUES (@u, @d)", ("@u", id), ("@d", department));
            }
            return id;
        }
    }

    /// <summary>
    /// xUnit builds one ApiFixture for all classes marked Collection("api") and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
