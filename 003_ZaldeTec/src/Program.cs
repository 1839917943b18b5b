using System;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Web;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.DbContext.DataProtection;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;

namespace ZaldeTec
{
    /// <summary>
    /// The web server's start: NLog is loaded from the settings before the host is built (Startup
    /// reads its variables), then the generic host runs the existing Startup.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            LogManager.Setup().LoadConfigurationFromAppSettings();
            try
            {
                var host = CreateHostBuilder(args).Build();
                PrepareDatabase(host.Services);
                host.Run();
            }
            finally
            {
                LogManager.Shutdown();
            }
        }

        /// <summary>
        /// The data-protection key ring and the Hangfire server are hosted services that read their
        /// tables as the host starts, before Startup.Configure runs DbInitializer. So both contexts
        /// are migrated and the Hangfire schema is created here first; on an empty database the
        /// start then logs no error, and Configure's own calls find nothing left to do.
        /// </summary>
        private static void PrepareDatabase(IServiceProvider services)
        {
            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>().Database.Migrate();
            scope.ServiceProvider.GetRequiredService<DataProtectionKeysDbContext>().Database.Migrate();
            var databaseSettings = scope.ServiceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;
            GlobalConfiguration.Configuration.UsePostgreSqlStorage(x => x.UseNpgsqlConnection(databaseSettings.GetPostgreSqlConnectionString()),
                new PostgreSqlStorageOptions { PrepareSchemaIfNecessary = true });
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureLogging(logging => logging.ClearProviders())
                .UseNLog()
                .UseHttpCancellableLogger()
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}
