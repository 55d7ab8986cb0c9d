/*
 * Entity Framework Core context for the application's tables. It adds two rules on top of the
 * mapped sets. At model build, every entity with a bool is_deleted or an int tenant_id gets a
 * global query filter. The tenant part reads CompanyKey from the context instance running the
 * query, so one cached model serves every company. On each SaveChanges or SaveChangesAsync, Stamp
 * fills creation and modification columns from the injected ActiveUser, which the permission
 * helpers also use to read Users and Role_Permissions.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.CompanyModels;
using WebApi.Models.DataModels.DocumentArchiving;
using WebApi.Models.DataModels.Evaluations;
using WebApi.Models.DataModels.ImmediateEvaluation;
using WebApi.Models.DataModels.Logging;
using WebApi.Models.DataModels.TimeRequests;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data
{
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// The user the context acts for; the tenant filter, the permission helpers and Stamp all
        /// read it.
        /// </summary>
        private readonly ActiveUser _activeUser;

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ActiveUser activeUser) : base(options)
        {
            // A missing ActiveUser is replaced by a fresh instance, so those readers never
            // dereference null.
            _activeUser = activeUser ?? new ActiveUser();
        }

        // Read by the tenant query filter for each query; 0 (anonymous or background) sees every tenant.
        private int CompanyKey => _activeUser.company_key;

        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Role_Permission> Role_Permissions { get; set; }
        public DbSet<Role_Custom_Permission> Role_Custom_Permissions { get; set; }
        public DbSet<Module> Modules { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<Timezone> Timezones { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<User_Department> User_Departments { get; set; }
        public DbSet<Schedule> Schedules { get; set; }
        public DbSet<Attendance> Attendance { get; set; }
        public DbSet<Checkin> Checkins { get; set; }
        public DbSet<LoginLogs> LoginLogs { get; set; }
        public DbSet<Save_Code> Save_Codes { get; set; }
        public DbSet<Feature> Features { get; set; }
        public DbSet<Quick_Filter> Quick_Filters { get; set; }
        public DbSet<User_Notification> User_Notifications { get; set; }
        public DbSet<Calendar_Event> Calendar_Events { get; set; }
        public DbSet<Calendar_Event_Apply> Calendar_Event_Apply { get; set; }
        public DbSet<Calendar_Event_ByLocation> Calendar_Event_ByLocation { get; set; }
        public DbSet<Approval_Workflow> Approval_Workflows { get; set; }
        public DbSet<Approval_Workflow_Step> Approval_Workflow_Steps { get; set; }
        public DbSet<Approval_Workflow_User_Steps> Approval_Workflow_User_Steps { get; set; }
        public DbSet<Flex_Time_Request> Flex_Time_Requests { get; set; }
        public DbSet<Flex_Time_Request_Approval> Flex_Time_Request_Approvals { get; set; }
        public DbSet<Flex_Time_Request_Makeup_Compensations> Flex_Time_Request_Makeup_Compensations { get; set; }
        public DbSet<Over_Time_Request> Over_Time_Requests { get; set; }
        public DbSet<Over_Time_Request_Approval> Over_Time_Request_Approvals { get; set; }
        public DbSet<Evaluation_Requests> Evaluation_Requests { get; set; }
        public DbSet<Evaluation_Request_Approvals> Evaluation_Request_Approvals { get; set; }
        public DbSet<Evaluation_Approval_Results> Evaluation_Approval_Results { get; set; }
        public DbSet<Evaluation_Approval_Results_2> Evaluation_Approval_Results_2 { get; set; }
        public DbSet<Evaluation_Templates_Question> Evaluation_Templates_Questions { get; set; }
        public DbSet<Evaluation_Templates_Option> Evaluation_Templates_Options { get; set; }
        public DbSet<Immediate_Evaluation> Immediate_Evaluation { get; set; }
        public DbSet<Category> Category { get; set; }
        public DbSet<Time_Off_Type> Time_Off_Types { get; set; }
        public DbSet<Time_Off_Policy> Time_Off_Policies { get; set; }
        public DbSet<Location_Policy> Location_Policies { get; set; }
        public DbSet<Department_Policy> Department_Policies { get; set; }
        public DbSet<Document_Types> Document_Types { get; set; }
        public DbSet<Document_Archiving_Folders> Document_Archiving_Folders { get; set; }
        public DbSet<Document_Archiving_Files> Document_Archiving_Files { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<ProjectTasks> Tasks { get; set; }
        public DbSet<Payroll> Payroll { get; set; }
        public DbSet<PayrollLock> Payroll_Lock { get; set; }
        public DbSet<Payroll_Draft> Payroll_Draft { get; set; }
        public DbSet<Payroll_Reminder> Payroll_Reminders { get; set; }
        public DbSet<ReportSchedule> ReportSchedules { get; set; }
        public DbSet<Logs> Logs { get; set; }
        public DbSet<Log_Payroll_Update> Log_Payroll_Update { get; set; }
        public DbSet<Log_User_Monitoring_Settings_Update> Log_User_Monitoring_Settings_Update { get; set; }
        public DbSet<Log_User_Schedule_Settings_Update> Log_User_Schedule_Settings_Update { get; set; }
        public DbSet<UpdateUserProfile.Log_Update_User_Profile> Log_Update_User_Profile { get; set; }
        public DbSet<Late_Time_Request> Late_Time_Requests { get; set; }
        public DbSet<Edit_Time_Request> Edit_Time_Requests { get; set; }
        public DbSet<Time_Off_Request> Time_Off_Requests { get; set; }
        public DbSet<Edit_Time_Category> Edit_Time_Categories { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Soft delete hides rows with is_deleted = true; the tenant filter keeps the active
            // company's rows unless no company is active (CompanyKey 0).
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // The CLR type is inspected by reflection for the two column names; an entity with
                // neither gets no filter.
                var clrType = entityType.ClrType;
                // Both parts are built over this one parameter so they can be joined into a single
                // lambda for the one HasQueryFilter call below.
                var e = Expression.Parameter(clrType, "e");
                Expression filter = null;
                // Only a non-nullable bool matches, so a bool? is_deleted gets no soft-delete
                // part. When it matches, the condition is e => !e.is_deleted.
                if (clrType.GetProperty("is_deleted")?.PropertyType == typeof(bool))
                {
                    filter = Expression.Not(Expression.Property(e, "is_deleted"));
                }
                // Only an int tenant_id matches; an int? or any other type gets no tenant part.
                if (clrType.GetProperty("tenant_id")?.PropertyType == typeof(int))
                {
                    // The key is reached through a constant holding this context. EF Core swaps
                    // that constant for the context running each query, so CompanyKey is read per
                    // query and is not frozen when the model is built and cached.
                    var companyKey = Expression.Property(Expression.Constant(this), nameof(CompanyKey));
                    // Example: with CompanyKey 5 only rows whose tenant_id is 5 pass; with
                    // CompanyKey 0 the first test is true and every row passes.
                    var tenant = Expression.OrElse(
                        Expression.Equal(companyKey, Expression.Constant(0)),
                        Expression.Equal(Expression.Property(e, "tenant_id"), companyKey));
                    // With both columns the filter becomes !e.is_deleted && (tenant test); with
                    // only tenant_id it is the tenant test alone.
                    filter = filter == null ? tenant : Expression.AndAlso(filter, tenant);
                }
                if (filter != null)
                {
                    // The filter is added to every LINQ query on the type unless that query calls
                    // IgnoreQueryFilters.
                    modelBuilder.Entity(clrType).HasQueryFilter(Expression.Lambda(filter, e));
                }
            }
        }

        // The active user's role row for a permission (its read, create, update and delete flags and access level); null when the role has none.
        public Role_Permission ActiveUserPermission(int permissionId)
        {
            // The active user's Users row is joined to the permission rows of its role. A user
            // with no row, or a role without the permission, yields null.
            return (from u in Users
                    join r in Role_Permissions on u.role_id equals r.role_id
                    where u.user_id == _activeUser.UserId && r.permission_id == permissionId
                    select r).FirstOrDefault();
        }

        // Whether the user is of the active user's company (Users has no tenant filter).
        public bool InActiveCompany(int userId)
        {
            // Compares the stored company_key column with CompanyKey. For a context with
            // CompanyKey 0, only users whose company_key is 0 match.
            return Users.Any(u => u.user_id == userId && u.company_key == CompanyKey);
        }

        // Whether the active user may act on another user's request under a permission: the update right on it,
        // and the user of the same company.
        public bool ActiveUserMayUpdateFor(int permissionId, int userId)
        {
            // With no permission row, ?.update is null and the comparison with true is false, so
            // && stops before InActiveCompany runs its query.
            return ActiveUserPermission(permissionId)?.update == true && InActiveCompany(userId);
        }

        public override int SaveChanges()
        {
            // Stamping before the base call puts the stamped values into the same INSERT and
            // UPDATE statements.
            Stamp();
            return base.SaveChanges();
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            Stamp();
            return base.SaveChangesAsync(cancellationToken);
        }

        private void Stamp()
        {
            // One local-time reading is shared by every entry of this save, so rows saved together
            // carry equal dates.
            var now = DateTime.Now;
            // Only added and modified entries are stamped; deleted and unchanged ones are left as
            // they are.
            foreach (var entry in ChangeTracker.Entries().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified).ToList())
            {
                if (entry.State == EntityState.Added)
                {
                    // SetIfEmpty keeps a creator, name, date or tenant the caller already set and
                    // fills only empty ones.
                    SetIfEmpty(entry, "created_by", _activeUser.UserId);
                    SetIfEmpty(entry, "created_by_name", _activeUser.Username);
                    SetIfEmpty(entry, "created_date", now);
                    // The tenant comes from the active user's company, so a row added under
                    // CompanyKey 0 gets tenant_id 0 unless the caller set one.
                    SetIfEmpty(entry, "tenant_id", _activeUser.company_key);
                }
                else
                {
                    // A modified row keeps its creation stamps and tenant, even when a whole detached entity was attached.
                    foreach (var name in new[] { "created_by", "created_by_name", "created_date", "tenant_id" })
                    {
                        // entry.Property throws for a name the entity does not map, so each name
                        // is checked with FindProperty first.
                        if (entry.Metadata.FindProperty(name) != null)
                        {
                            // Clearing IsModified leaves the in-memory value unchanged but drops
                            // the column from the UPDATE.
                            entry.Property(name).IsModified = false;
                        }
                    }
                    // Modification stamps are overwritten on every save, whatever the caller set.
                    Set(entry, "modified_by", _activeUser.UserId);
                    Set(entry, "modified_by_name", _activeUser.Username);
                    Set(entry, "modified_date", now);
                }
            }
        }

        /// <summary>
        /// Sets a mapped property by name and does nothing when the entity lacks it.
        /// </summary>
        private static void Set(EntityEntry entry, string name, object value)
        {
            if (entry.Metadata.FindProperty(name) != null)
            {
                entry.Property(name).CurrentValue = value;
            }
        }

        /// <summary>
        /// Fills a mapped property only when it still holds an empty value; unmapped names are
        /// skipped.
        /// </summary>
        private static void SetIfEmpty(EntityEntry entry, string name, object value)
        {
            if (entry.Metadata.FindProperty(name) == null)
            {
                return;
            }
            var current = entry.Property(name).CurrentValue;
            // Empty means null, an empty string or the default of a value type. For example,
            // created_by 0 or a created_date of DateTime.MinValue is replaced, but created_by 7 is
            // kept. A string of spaces counts as set.
            if (current == null || current as string == "" || (current.GetType().IsValueType && current.Equals(Activator.CreateInstance(current.GetType()))))
            {
                entry.Property(name).CurrentValue = value;
            }
        }
    }
}
