/*
 * Adds SessionTimezoneMiddleware to the pipeline. Its position among the other Use calls decides
 * which later middleware see the UTC session setting.
 */
using Microsoft.AspNetCore.Builder;

namespace WebApi.Middlewares
{
    public static class SessionTimezoneMiddlewareExtensions
    {
        public static IApplicationBuilder UseSessionTimeZoneMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<SessionTimezoneMiddleware>();
        }
    }

}
