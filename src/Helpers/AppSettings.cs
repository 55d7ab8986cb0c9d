/*
 * Plain settings holder; every value, JwtExpireDays included, is kept as a string.
 */
namespace WebApi.Helpers
{
    public class AppSettings
    {
        public string Secret { get; set; }
        public string JwtIssuer { get; set; }
        public string JwtExpireDays { get; set; }
        public string MasterKey { get; set; }
    }
}
