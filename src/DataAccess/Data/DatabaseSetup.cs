using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace WebApi.DataAccess.Data
{
    // Creates the schema from the model and the seed rows on a new database, and (re)creates the
    // stored procedures of db/procedures at every start.
    public static class DatabaseSetup
    {
        public static void Run(IServiceProvider services)
        {
            using (var scope = services.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                string dir = Path.Combine(scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "db");
                bool created = context.Database.EnsureCreated();
                context.Database.OpenConnection();
                // Seed rows and procedures leave out the columns they do not need; they take the type's default.
                context.Database.ExecuteSqlRaw("SET SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'");
                if (created)
                {
                    context.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(dir, "seed.sql")));
                }
                foreach (string file in Directory.GetFiles(Path.Combine(dir, "procedures"), "*.sql").OrderBy(f => f))
                {
                    context.Database.ExecuteSqlRaw(File.ReadAllText(file));
                }
                context.Database.CloseConnection();
            }
        }
    }
}
