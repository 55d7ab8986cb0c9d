/*
 * Holds one ClaimsPrincipal in a static property that the whole process shares.
 */
using System.Security.Claims;

namespace WebApi.Services
{
    public static class LoggedInUser
    {
        public static ClaimsPrincipal _claimsPrincipal { get; set; }
    }
}
