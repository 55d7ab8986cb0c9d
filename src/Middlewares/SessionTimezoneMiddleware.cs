/*
 * For requests whose path contains "/api/v1", sets the database session time zone to UTC on the
 * ApplicationDbContext resolved for the request, before the rest of the pipeline runs. Requests on
 * other paths pass straight through.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using WebApi.DataAccess.Data;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;

namespace WebApi.Middlewares
{
    public class SessionTimezoneMiddleware
    {
        private readonly RequestDelegate _next;

        public SessionTimezoneMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, [FromServices]ApplicationDbContext dbContext)
        {
            if (context.Request.Path.ToUriComponent().Contains("/api/v1"))
            {
                // Opening the connection explicitly keeps EF Core from closing it between
                // commands, so the session setting stays on the connection that later queries in
                // the request use.
                dbContext.Database.OpenConnection();
                // This is a MySQL-style session variable, and it affects only this connection.
                dbContext.Database.ExecuteSqlRaw("set @@session.time_zone = '+0:00'");
            }
            await _next(context);
        }
    }
}
