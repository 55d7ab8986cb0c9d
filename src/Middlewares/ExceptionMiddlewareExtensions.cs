/*
 * Installs an exception handler that turns an unhandled exception into a 500 JSON response. When
 * logging is enabled, it appends the full exception text to the daily log file. Exception details
 * are hidden from the client outside the Development environment.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using WebApi.Models.DataModels;
using WebApi.Common;

namespace WebApi.Middlewares
{
    public static class ExceptionMiddlewareExtensions
    {
        public static void ConfigureExceptionHandler(this IApplicationBuilder app, IWebHostEnvironment env, bool IsLogginEnabled)
        {
            app.UseExceptionHandler(appError =>
            {
                appError.Run(async context =>
                {
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    context.Response.ContentType = "application/json";
                    // The feature holds the caught exception. It can be null, in which case Error
                    // stays null.
                    IExceptionHandlerFeature contextFeature = context.Features.Get<IExceptionHandlerFeature>();

                    var errorObj = new ErrorDetails()
                    {
                        StatusCode = context.Response.StatusCode,
                        Message = "Internal Server Error.",
                        Error = contextFeature?.Error.ToString()
                    };

                    // The text is captured before Error is cleared below, so the log gets the full
                    // exception text in every environment.
                    var errors = errorObj.ToString();
                    if (IsLogginEnabled)
                    {
                        // log error into file
                        LoggerManager.LogError(env, errors);
                    }

                    // Without the feature no body is written, and the response carries only the
                    // 500 status and content type.
                    if (contextFeature != null)
                    {
                        // Outside Development, only the status code and the generic message reach
                        // the client.
                        errorObj.Error = env.IsDevelopment() ? errorObj.Error : null;
                        await context.Response.WriteAsync(errorObj.ToString());
                    }
                });
            });
        }
    }
}
