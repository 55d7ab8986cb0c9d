/*
 * A small carrier with no key for the current user's id, company and name.
 */
namespace WebApi.Models.DataModels.UserModels
{
    public class ActiveUser
    {
        public int UserId { get; set; }
        public int company_key { get; set; }
        public string Username { get; set; }
    }
}
