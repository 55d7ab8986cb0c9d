/*
 * Configures and starts the web API. ConfigureServices registers MVC with a custom DateTime binder
 * and Newtonsoft JSON, JWT bearer authentication, and a MySQL-backed ApplicationDbContext. It also
 * registers a per-request ActiveUser built from token claims, the repositories and helpers,
 * AutoMapper, and Coravel scheduling and queuing. Configure then runs database setup, builds the
 * request pipeline, and schedules the report job. The constructor also stores the configuration in
 * a static property, so code outside dependency injection can read it.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Coravel;
using Coravel.Mailer.Mail.Interfaces;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using MySqlConnector;
using WebApi.Configurations;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Helpers;
using WebApi.Middlewares;
using WebApi.Models.DataModels.UserModels;
using WebApi.Services;

namespace WebApi
{
    public class Startup
    {
        /// <summary>
        /// Set only in the constructor, so it stays null until the host has constructed Startup.
        /// </summary>
        public static IConfiguration StaticConfig { get; private set; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            StaticConfig = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Inserting at index 0 puts DateTimeModelBinderProvider ahead of the built-in
            // providers. MVC uses the first provider that returns a binder, so this one wins for
            // the types it handles.
            services.AddControllersWithViews(options => options.ModelBinderProviders.Insert(0, new DateTimeModelBinderProvider()))
                .AddNewtonsoftJson();
            services.AddHttpContextAccessor();

            // The section is bound twice. Configure exposes it through IOptions<AppSettings>,
            // while Get produces an instance for the JWT setup below, which reads Secret and
            // JwtIssuer from it.
            var appSettingsSection = Configuration.GetSection("AppSettings");
            services.Configure<AppSettings>(appSettingsSection);
            var appSettings = appSettingsSection.Get<AppSettings>();
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // MapInboundClaims rewrites short JWT claim names into the long ClaimTypes URIs,
                // which is why CreateActiveUser looks up ClaimTypes.NameIdentifier and
                // ClaimTypes.UserData.
                options.MapInboundClaims = true;
                // The signing key is the UTF-8 bytes of Secret. One configured value, JwtIssuer,
                // serves as both the expected issuer and the expected audience.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(appSettings.Secret)),
                    ValidIssuer = appSettings.JwtIssuer,
                    ValidAudience = appSettings.JwtIssuer
                };
            });

            string connectionString = Configuration.GetConnectionString("DefaultConnection");
            // The server version comes from ConnectionStrings:ServerVersion and falls back to the
            // literal MariaDB version string when that key is absent.
            services.AddDbContext<ApplicationDbContext>(options =>
                options.UseMySql(connectionString, ServerVersion.Parse(Configuration["ConnectionStrings:ServerVersion"] ?? "10.11-mariadb")));
            // ActiveUser is built once per request scope from the current HttpContext user.
            // Outside a request HttpContext is null, and the factory then yields an ActiveUser
            // with zero ids and a null Username.
            services.AddScoped(provider => CreateActiveUser(provider.GetRequiredService<IHttpContextAccessor>().HttpContext?.User));

            // Each of these registrations is scoped, so one instance is shared by everything
            // resolved within the same request.
            services.AddScoped<ISP_Call, SP_Call>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<ICalendarRepository, CalendarRepository>();
            services.AddScoped<IDepartmentRepository, DepartmentRepository>();
            services.AddScoped<IDocumentArchivingRepository, DocumentArchivingRepository>();
            services.AddScoped<IEditTimeCategoriesRepository, EditTimeCategoriesRepository>();
            services.AddScoped<IEvaluationRepository, EvaluationRepository>();
            services.AddScoped<IFlexTimeRepository, FlexTimeRepository>();
            services.AddScoped<IImmediateEvaluationRepository, ImmediateEvaluationRepository>();
            services.AddScoped<ILocationRepository, LocationRepository>();
            services.AddScoped<INotificationRepository, NotificationRepository>();
            services.AddScoped<IOverTimeRepository, OverTimeRepository>();
            services.AddScoped<IPayrollRepository, PayrollRepository>();
            services.AddScoped<ITaskManagementRepository, TaskManagementRepository>();
            services.AddScoped<IUsersRepository, UsersRepository>();
            services.AddScoped<IWorkScheduleRepositry, WorkScheduleRepositry>();
            services.AddScoped<IApprovalWorkFlowHelper, ApprovalWorkFlowHelper>();
            services.AddScoped<ICheckinHelper, CheckinHelper>();
            services.AddScoped<IEncryptionHelper, EncryptionHelper>();
            services.AddScoped<ILoggingHelper, LoggingHelper>();
            // Passing typeof(Startup) makes AutoMapper scan this assembly for mapping profiles;
            // the empty lambda adds no further configuration.
            services.AddAutoMapper(cfg => { }, typeof(Startup));

            // Registers Coravel's scheduler and queue. ReportScheduleJob is transient, so each
            // scheduled run resolves a fresh instance.
            services.AddScheduler();
            services.AddQueue();
            services.AddTransient<ReportScheduleJob>();
            services.AddTransient<ReportQueue>();
            services.AddTransient<UserQueue>();
            // IMailer resolves to LogMailer, one instance per scope.
            services.AddScoped<IMailer, LogMailer>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Database setup runs once, before any middleware is added, using the root service
            // provider.
            DatabaseSetup.Run(app.ApplicationServices);
            // Called first, ahead of routing and authentication.
            app.ConfigureExceptionHandler(env, true);
            // Order matters here. Authentication and authorization must sit between UseRouting and
            // UseEndpoints. The session time zone middleware runs after the user has been
            // authenticated and before the controller is reached.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseSessionTimeZoneMiddleware();
            app.UseEndpoints(endpoints => endpoints.MapControllers());

            // The cron expression comes from ReportSchedule:Cron; the fallback "0 * * * *" fires
            // at minute zero of every hour.
            app.ApplicationServices.UseScheduler(scheduler =>
                scheduler.Schedule<ReportScheduleJob>().Cron(Configuration["ReportSchedule:Cron"] ?? "0 * * * *"));
        }

        /// <summary>
        /// Never throws on a missing or malformed claim. A null principal, an absent claim or a
        /// non-integer value leaves the field at 0, or null for Username. For example, a
        /// NameIdentifier of "42" gives UserId 42, while "abc" gives 0.
        /// </summary>
        private static ActiveUser CreateActiveUser(ClaimsPrincipal principal)
        {
            // Takes the first claim of the given type, and returns null when the principal is null
            // or the claim is absent.
            string Claim(string type) => principal?.Claims.FirstOrDefault(c => c.Type == type)?.Value;
            return new ActiveUser
            {
                UserId = int.TryParse(Claim(ClaimTypes.NameIdentifier), out int userId) ? userId : 0,
                company_key = int.TryParse(Claim("CompanyKey"), out int companyKey) ? companyKey : 0,
                Username = Claim(ClaimTypes.UserData)
            };
        }
    }
}
