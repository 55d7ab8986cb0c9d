using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebApi.Tests
{
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFixture _api;

        public AccountTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public async Task Authenticate_gives_a_token_the_other_endpoints_accept()
        {
            var client = await _api.SignIn();
            var me = JObject.Parse(await client.GetStringAsync("api/v1/Me"));
            Assert.Equal("admin@example.com", (string)me["user_email"]);
            Assert.Equal("Administrator", (string)me["role"]["role"]);
        }
    }
}
