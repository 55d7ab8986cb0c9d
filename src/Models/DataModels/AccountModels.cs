/*
 * Request bodies: a login holding username and password, and an impersonation request holding a
 * user id, email, companY_key and the impersonated username and password.
 */
namespace WebApi.Models.DataModels
{
    public class AuthenticateModel
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class ImpersonationModel
    {
        public int user_id { get; set; }
        public string user_email { get; set; }
        public int companY_key { get; set; }
        public string impersonated_username { get; set; }
        public string impersonated_password { get; set; }
    }
}
