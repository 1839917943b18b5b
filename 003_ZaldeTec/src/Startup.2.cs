/*
 * Sets up a web application host: ConfigureServices binds settings sections, registers options
 * post-processing, storage, identity, JWT authentication, background job processing and the app's
 * own services, and Configure then builds the request pipeline and schedules recurring jobs. The
 * two methods share state through the service container. Values computed by Configure callbacks,
 * such as derived schema names and the log directory, reach Configure through the injected
 * IOptions instances. Configure first runs the database initializer and points the global job
 * storage at PostgreSQL, and only then registers jobs, because the static RecurringJob and
 * BackgroundJob calls use that global storage. The pipeline order puts forwarded headers first,
 * then error handling, localization, routing, the app's middlewares around authentication and
 * authorization, controllers, and finally static files and the single-page frontend.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using FluentValidation;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Npgsql;
using NLog;
using OpenAI.Extensions;
using PuppeteerSharp;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Extensions;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.JsonConverters;
using ZaldeTec.Core.Responses;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FluentValidation;
using ZaldeTec.Middlewares;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.NLog;
using ZaldeTec.Resources;
using ZaldeTec.Services;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Etl.ShadowTables;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using Constants = ZaldeTec.Core.Configuration.Constants;
using DbInitializer = ZaldeTec.DatabaseContext.DbInitializer;

namespace ZaldeTec
{
    public sealed class Startup
    {
        public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
        {
            WebHostEnvironment = webHostEnvironment;
            Configuration = configuration;
        }
        public IWebHostEnvironment WebHostEnvironment { get; }
        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Each AddOptions call binds a configuration section for the container and also
            // returns the bound object, so values such as the connection strings, the token key
            // and the Swagger switches can be read here, before any service is built.
            var ldapOptions = Configuration.AddOptions<LdapSettings>(services);
            var databaseSettings = Configuration.AddOptions<DatabaseSettings>(services);
            var cacheOptions = Configuration.AddOptions<MemoryCacheSettings>(services);
            var encryptionSettings = Configuration.AddOptions<EncryptionSettings>(services);
            var folderOptions = Configuration.AddOptions<FoldersSettings>(services);
            var utilitiesSettings = Configuration.AddOptions<UtilitiesSettings>(services);
            var kerberosOptions = Configuration.AddOptions<KerberosSettings>(services);
            var ldapAndLocalUserLoginOption = Configuration.AddOptions<LdapSettings>(services);
            var queryConstructionSettings = Configuration.AddOptions<QueryConstructionSettings>(services);
            var hangfireOptions = Configuration.AddOptions<HangfireSettings>(services);
            var dataSourceSettings = Configuration.AddOptions<DataSourceSettings>(services);
            var addOptions = Configuration.AddOptions<PuppeteerSettings>(services);
            
            // Runs after the section is bound, when the options are first resolved. The log
            // directory then comes from the NLog "path" variable, not from configuration.
            // Render(null) renders that layout without a log event. When ArchivingLogs is null or
            // the variable is absent, the bound value is left as it is.
            services.Configure<HangfireSettings>(settings =>
            {
                if (settings.ArchivingLogs != null &&
                    LogManager.Configuration.Variables.TryGetValue("path", out var logsPath))
                {
                    settings.ArchivingLogs.LogsDirectoryPath = logsPath.Render(null);
                }
            });
            // Registering a validator makes the options system run it whenever HangfireSettings is
            // resolved, so invalid values surface as an options validation error on first use.
            services.AddTransient<IValidateOptions<HangfireSettings>, HangfireSettingsValidator>();

            services.Configure<AppSettings>(Configuration);

            // Fills in the shadow-table and section-access schema names from the configured
            // warehouse sources once binding is done. Code that reads DatabaseSettings through
            // IOptions therefore sees derived names, not whatever the section held.
            services.Configure<DatabaseSettings>(settings =>
            {
                var dwhSources = settings.DataWarehouse.Sources;
                
                settings.DataWarehouse.ShadowTablesSchemaName = DwhSchemaHelper.GenerateNameWithDataSetsSchemaName(dwhSources, "ZaldeTecShadowTables");
                settings.DataWarehouse.SectionAccessTablesSchemaName = DwhSchemaHelper.GenerateNameWithDataSetsSchemaName(dwhSources, "ZaldeTecSectionAccessTables");
            });


            // Hosted services start in the order they are registered, so the lifetime service
            // starts before the two checks.
            services.AddHostedService<LifetimeEventsHostedService>();
            services.AddHostedService<ClickhouseVersionCheckHostedService>();
            services.AddHostedService<ShadowTablesSchemaNameHostedService>();

            services.AddLocalization(options => { options.ResourcesPath = "Resources"; });

            services.Configure<RequestLocalizationOptions>(options =>
            {
                var supportedCultures = Constants.SUPPORTED_CULTURES;

                // Requests with no usable culture fall back to "ru", and both content and UI
                // resources use the same culture list.
                options.DefaultRequestCulture = new RequestCulture("ru");
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });

            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                // The default compressible types are text-like; this adds SVG, raster images,
                // icons and woff2 fonts so static assets from the frontend build are compressed
                // too, including over HTTPS.
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[]
                {
                    "image/svg+xml",
                    "image/png",
                    "image/jpeg",
                    "image/x-icon",
                    "font/woff2",
                });
            });
            // Only client IP and scheme are taken from proxy headers; the host header is left as
            // received.
            services.Configure<ForwardedHeadersOptions>(options => { options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto; });
            // Scans only the assemblies already loaded into the app domain when this line runs.
            services.AddAutoMapper(AppDomain.CurrentDomain.GetAssemblies());
            services.AddOpenAIService();
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
                    options.JsonSerializerOptions.Converters.Add(new DateOnlyJsonConverter());
                    // In System.Text.Json a MaxDepth of 0 means the library default depth of 64.
                    options.JsonSerializerOptions.MaxDepth = 0;
                })
                .AddDataAnnotationsLocalization(options =>
                {
                    // Every data-annotation message is looked up in the one shared resource,
                    // whatever model type it belongs to.
                    options.DataAnnotationLocalizerProvider = (type, factory) => factory.Create(typeof(SharedResource));
                })
                .AddViewLocalization();

            // Registers every validator in this assembly as scoped, except
            // IncrementalFieldValidator. The final false leaves internal validator types out of
            // the scan.
            services.AddValidatorsFromAssembly(System.Reflection.Assembly.GetExecutingAssembly(), ServiceLifetime.Scoped, scanRes => scanRes.ValidatorType != typeof(IncrementalFieldValidator), false);
            // Validators then run automatically before controller actions, and failures are shaped
            // by the custom result factory rather than the default one.
            services.AddFluentValidationAutoValidation(opt =>
            {
                opt.OverrideDefaultResultFactoryWith<ZaldeTecAutoValidationResultFactory>();
            });

            services.Configure<CookiePolicyOptions>(options =>
            {
                options.OnAppendCookie = cookieContext =>
                {
                    options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                    options.Secure = CookieSecurePolicy.Always;
                    options.HttpOnly = HttpOnlyPolicy.None;
                };
            });

            var connectionString = databaseSettings.GetPostgreSqlConnectionString();
            var keysConnectionString = databaseSettings.GetPostgreSqlDataProtectionKeysConnectionString();

            // Job storage for the container is set up without creating the schema; schema creation
            // happens later in Configure through the global configuration. InvisibilityTimeout of
            // 10 days means a job fetched by a worker is handed to another worker only if it is
            // still unfinished ten days later.
            services.AddHangfire(config =>
            {
                config.UsePostgreSqlStorage(x =>
                {
                    x.UseNpgsqlConnection(connectionString);
                }, new PostgreSqlStorageOptions()
                {
                    PrepareSchemaIfNecessary = false,
                    InvisibilityTimeout = TimeSpan.FromDays(10)
                });
            });

            services.AddHttpContextAccessor();
            services.AddSingleton<IPostgresVersionProvider, PostgresVersionProvider>();

            // Turns on dynamic JSON mapping for all Npgsql connections in the process, so it must
            // run before any connection is opened.
            NpgsqlConnection.GlobalTypeMapper.EnableDynamicJson();
            services.AddDbContext<ZaldeTecDatabaseContext>();
            // The data-protection keys use their own pooled context and connection string,
            // separate from the main database context.
            services.AddDbContextPool<DataProtectionKeysDbContext>(options =>
            {
                options.UseNpgsql(keysConnectionString);
            });

            services
                .AddIdentity<ZaldeTecUser, IdentityRole>(SetIdentityOptions)
                .AddEntityFrameworkStores<ZaldeTecDatabaseContext>()
                .AddDefaultTokenProviders()
                .AddErrorDescriber<MultilanguageIdentityErrorDescriber>();
            services.Configure<FormOptions>(options =>
            {
                // These are the largest values the form limits accept: int.MaxValue, which is
                // 2147483647, the same number written as a long on the next line.
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = 2147483647L;
                options.MultipartHeadersLengthLimit = int.MaxValue;
            });

            // Only one server's limit is set, picked by OS: IIS options on Windows, Kestrel
            // options elsewhere.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                services.Configure<IISServerOptions>(options =>
                {
                    // 4 * 1024 * 1024 * 1024L is 4294967296 bytes, 4 GiB. The L suffix keeps the
                    // product from overflowing int.
                    options.MaxRequestBodySize = 4 * 1024 * 1024 * 1024L;
                });
            }
            else
            {
                services.Configure<KestrelServerOptions>(options =>
                {
                    // 1024 * 1024 * 1024L - 1 is 1073741823 bytes, one byte under 1 GiB.
                    options.Limits.MaxRequestBodySize = 1024 * 1024 * 1024L - 1;
                });
            }

            ConfigureOpenTelemetry(services);

            // The trailing separator is trimmed so that "/app/" and "/app" give the same
            // application name. Keys are isolated by deployment path but shared by instances
            // running from the same path.
            var contentRootPath = WebHostEnvironment.ContentRootPath.TrimEnd(Path.DirectorySeparatorChar);

            // Storing the keys in the database lets them survive restarts and be shared by every
            // instance that uses the same key database.
            services.AddDataProtection()
                .SetApplicationName(contentRootPath)
                .PersistKeysToDbContext<DataProtectionKeysDbContext>();

            // Swagger services are registered only when enabled; Configure checks the same flag
            // before adding the Swagger middleware.
            if (utilitiesSettings.UseSwagger)
            {
                services.AddSwagger(utilitiesSettings.IncludeInternalApi);
            }

            // 50 workers process jobs concurrently. Cancellation is checked every second, and
            // heartbeats and server checks run every 15 seconds.
            services.AddHangfireServer(options =>
            {
                options.CancellationCheckInterval = TimeSpan.FromSeconds(1);
                options.WorkerCount = 50;
                options.ServerCheckInterval = new TimeSpan(0, 0, 0, 15);
                options.HeartbeatInterval = new TimeSpan(0, 0, 0, 15);
            });

            // The signing key is the UTF-8 bytes of the configured token key. Changing that
            // setting invalidates every token issued earlier.
            var key = encryptionSettings.TokenKey;
            var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    options.RequireHttpsMetadata = true;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        LifetimeValidator = (before, expires, token, param) => expires != null && expires > DateTime.UtcNow,
                        ValidateAudience = false,
                        ValidateIssuer = false,
                        ValidateActor = false,
                        ValidateLifetime = true,
                        IssuerSigningKey = securityKey,
                        ValidateIssuerSigningKey = true
                    };
                });

            services.AddAuthorization();

            // Cache, application services and repositories are registered by extension methods.
            // Configure depends on them, since its parameters are resolved from the container.
            services.AddCache(cacheOptions);
            services.AddServices();
            services.AddRepository();

            // The built frontend is served from this folder at runtime.
            services.AddSpaStaticFiles(configuration => { configuration.RootPath = "react-frontend/build"; });
        }

        private void ConfigureOpenTelemetry(IServiceCollection services)
        {
            
        }
        
        /// <summary>
        /// Every parameter after the app and environment is resolved from the root container when
        /// the pipeline is built, so each must be registered by then. Scoped services requested
        /// here come from the root scope.
        /// </summary>
        public void Configure(IApplicationBuilder app,
            IWebHostEnvironment env,
            DbInitializer dbInitializer,
            LicensesService licensesService,
            UserTokenService userTokenService,
            FilesService filesService,
            IndexesDatabaseService indexesDatabaseService,
            ILogger<Startup> logger,
            DataSetsService dataSetsService,
            IOptions<DatabaseSettings> databaseSettings,
            IOptions<UtilitiesSettings> utilitiesSettings,
            IOptions<FoldersSettings> foldersSettings,
            IOptions<HangfireSettings> hangfireSettings,
            SecurityRuleService securityRuleService,
            AuditService auditService,
            IBackgroundProcessesService backgroundProcessesService,
            ZaldeTecLogFilesArchiver zaldeTecLogFilesArchiver,
            ILogStorageOrchestrator auditServiceOrc,
            IShadowTablesCleanable shadowTablesCleaner
        )
        {
            // The initializer runs before any job storage use. It is disposed right away because
            // it is needed only once, at startup.
            dbInitializer.Initialize();
            dbInitializer.Dispose();

            // The static job API below reads this global storage. PrepareSchemaIfNecessary is true
            // here so the job tables exist before any job is registered, unlike the container
            // registration, which leaves the schema alone.
            GlobalConfiguration.Configuration.UsePostgreSqlStorage(x => { x.UseNpgsqlConnection(databaseSettings.Value.GetPostgreSqlConnectionString()); },
                new PostgreSqlStorageOptions()
                {
                    PrepareSchemaIfNecessary = true
                });


            // Runs first so the client IP and scheme from the proxy are in place before HSTS,
            // HTTPS redirection and anything that logs or audits the request.
            app.UseForwardedHeaders();

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                // A browser refuses credentials with a wildcard origin, so the origin predicate
                // accepts every origin and the response echoes it back instead.
                app.UseCors(x => x
                   .AllowAnyMethod()
                   .AllowAnyHeader().SetIsOriginAllowed(origin => true) // allow any origin
                   .AllowCredentials()); // allow credentials
                app.Use(async (context, next) =>
                {
                    // Exposing WWW-Authenticate lets frontend script read authentication challenge
                    // details in cross-origin development calls.
                    context.Response.Headers.Append(
                        HeaderNames.AccessControlExposeHeaders,
                        HeaderNames.WWWAuthenticate);
                    await next.Invoke().ConfigureAwait(false);
                });
            }
            
            else
            {
                app.UseHsts();
            }
            
            // Each response carries the request id header, which the client can match against
            // server logs.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.Append("X-Request-ID", RequestId.GetRequestId(context));
                
                await next.Invoke().ConfigureAwait(false);
            });

            // The exception handler clears the response headers before running this handler, so
            // the request id is appended again. The body is a JSON ErrorResponse whose status code
            // comes from GetErrorResponseStatusCode.
            app.UseExceptionHandler(exceptionHandlerApp => {
                exceptionHandlerApp.Run(async context => {
                    var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
                    
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = GetErrorResponseStatusCode(exceptionHandlerPathFeature?.Error);
                    context.Response.Headers.Append("X-Request-ID", RequestId.GetRequestId(context));

                    await context.Response.WriteAsJsonAsync(new ErrorResponse(
                                              message: $"An unhandled exception has occurred while executing the request",
                                              details: new Dictionary<string, string?>
                                              {
                                                  ["message"] = exceptionHandlerPathFeature?.Error.Message
                                              },
                                              traceId: Activity.Current?.Id,
                                              helpLink: null))
                                          .ConfigureAwait(false);
                });
            });

            // Swagger UI always lists the external document, and the internal v0 document only
            // when internal API is included. Custom scripts are injected into the UI page.
            if (utilitiesSettings.Value.UseSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(
                    options =>
                    {
                        if (utilitiesSettings.Value.IncludeInternalApi)
                        {
                            options.SwaggerEndpoint("/swagger/v0/swagger.json", "v0");
                        }

                        options.SwaggerEndpoint("/swagger/external/swagger.json", "external");

                        options.RoutePrefix = "swagger";

                        options.InjectJavascript("/swagger-ui/custom.js", "text/javascript");
                        options.InjectJavascript("/swagger-ui/docs/rapipdf-min.js", "text/javascript");
                    }
                );
            }

            // The dashboard is mapped at /jobs. The null third argument passes no job storage, so
            // the dashboard uses the global storage configured above.
            if (utilitiesSettings.Value.UseHangfireUI)
            {
                app.UseHangfireDashboard("/jobs", new DashboardOptions()
                {
                    DashboardTitle = "ZALDETEC Background jobs",
                }, null);
            }

            // These are the options configured in ConfigureServices: default culture "ru" and the
            // shared culture list.
            var requestLocalizationOptions = app.ApplicationServices.GetService<IOptions<RequestLocalizationOptions>>();

            app.UseRequestLocalization(requestLocalizationOptions.Value);
            app.UseResponseCompression();

            app.UseHttpsRedirection();

            var imageStorage = foldersSettings.Value.ImageStorage;

            // A relative setting is resolved under the content root, for example "images" becomes
            // <contentRoot>/images. An absolute setting is used unchanged, because Path.Combine
            // drops the first part. The folder is created if it is missing and served at
            // /uploaded_images.
            if (!string.IsNullOrEmpty(imageStorage))
            {
                var imageStoragePath = Path.Combine(WebHostEnvironment.ContentRootPath, imageStorage);
                if (!Directory.Exists(imageStoragePath))
                {
                    Directory.CreateDirectory(imageStoragePath);
                }
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(imageStoragePath),
                    RequestPath = "/uploaded_images"
                });
            }


            Path.GetTempFileName();

            var artefactStorage = foldersSettings.Value.BackgroundProcessArtefacts;

            // Same pattern as the image folder: background process artefacts are served from
            // /uploaded_artefacts, and an empty setting turns this off.
            if (!string.IsNullOrEmpty(artefactStorage))
            {
                var artefactStoragePath = Path.Combine(WebHostEnvironment.ContentRootPath, artefactStorage);

                if (!Directory.Exists(artefactStoragePath))
                {
                    Directory.CreateDirectory(artefactStoragePath);
                }

                app.UseStaticFiles(new StaticFileOptions()
                {
                    FileProvider = new PhysicalFileProvider(artefactStoragePath),
                    RequestPath = $"/uploaded_artefacts"
                });
            }

            // Daily cron times below, such as midnight, 00:30 and 04:00, are taken in the server's
            // local time zone.
            var recurringJobOptions = new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Local
            };

            // With this global filter, a job whose automatic retries run out is deleted rather
            // than left in the failed state.
            GlobalJobFilters.Filters.Add(new AutomaticRetryAttribute {OnAttemptsExceeded = AttemptsExceededAction.Delete});
            // The Test environment gets no scheduled or startup jobs, so tests do not start
            // background work against the database.
            if (env.EnvironmentName != "Test")
            {
                // Blocks startup until the scheduled jobs tied to expired tokens are cleared.
                userTokenService.ClearScheduledJobsWithExpiredTokensAsync().GetSynchronousResult();

                // These job ids are removed on every start, so any entries stored under them in
                // job storage are dropped.
                RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexesTable");
                RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexesTable.UserTokens");
                RecurringJob.RemoveIfExists("UsersService.ImportUsersFromActiveDirectory");

                // AddOrUpdate keys each job by its id, so running this at every start updates the
                // stored schedule and never creates duplicates.
                RecurringJob.AddOrUpdate("LicensesService.CheckUserLicensesValidity", () => licensesService.CheckUserLicensesValidity(), Cron.Daily(), recurringJobOptions);
                RecurringJob.AddOrUpdate("FilesService.ClearTempFiles", () => filesService.ClearTempFiles(), Cron.Daily(), recurringJobOptions);
                RecurringJob.AddOrUpdate("UsersService.ClearUserTokensAsync", () => userTokenService.ClearUserTokensAsync(CancellationToken.None), Cron.Daily(), recurringJobOptions);
                
                RecurringJob.AddOrUpdate("AuditService.ClearSecurityAuditRecords", () => auditServiceOrc.ArchiveSecurityAuditRecordsAsync(), Cron.Daily(), recurringJobOptions);
                RecurringJob.AddOrUpdate("DataSetsService.ClearDataTransferJobInfos", () => dataSetsService.ClearDataTransferJobInfosAsync(), Cron.Daily(), recurringJobOptions);
                // Kerberos ticket cleanup runs every minute, unlike the daily jobs around it.
                RecurringJob.AddOrUpdate("UserTokenService.ClearUserKerberosTicketsAsync", () => userTokenService.ClearUserKerberosTicketsAsync(CancellationToken.None), Cron.Minutely(), recurringJobOptions);

                RecurringJob.AddOrUpdate("IndexesDatabaseService.RebuildIndexesTable.AdminAccessRelationships", () => indexesDatabaseService.RebuildIndexesTable("AdminAccessRelationships"), Cron.Daily(), recurringJobOptions);
                RecurringJob.AddOrUpdate("IndexesDatabaseService.RebuildIndexesTable.EvvivioUserTokens", () => indexesDatabaseService.RebuildIndexesTable("EvvivioUserTokens"), Cron.Daily(), recurringJobOptions);
                // The shadow-table cleanup is scheduled only when ClickHouse is the warehouse, and
                // removed otherwise, so switching warehouses at restart updates the schedule.
                if (databaseSettings != null && databaseSettings.Value.CheckCLickHouseIsDwh())
                {
                    RecurringJob.AddOrUpdate("IShadowTablesCleanable.DeleteUnusedShadowTablesAsync", () => shadowTablesCleaner.DeleteUnusedShadowTablesAsync(CancellationToken.None), Cron.Daily(),
                        recurringJobOptions);
                }
                else
                {
                    RecurringJob.RemoveIfExists("IShadowTablesCleanable.DeleteUnusedShadowTablesAsync");
                }

                var refreshAccessRelationshipsSettings = hangfireSettings.Value.RefreshAccessRelationships;
                // A missing RefreshAccessRelationships section counts as enabled. Only an explicit
                // IsEnabled of false drops the refresh job and schedules a plain daily rebuild of
                // the AccessRelationships index table instead.
                if (refreshAccessRelationshipsSettings is not null && !refreshAccessRelationshipsSettings.IsEnabled)
                {
                    RecurringJob.RemoveIfExists("SecurityRuleService.RefreshAccessRelationships");
                    RecurringJob.AddOrUpdate("IndexesDatabaseService.RebuildIndexesTable.AccessRelationships", () => indexesDatabaseService.RebuildIndexesTable("AccessRelationships"), Cron.Daily(), recurringJobOptions);
                }
                else
                {
                    // At 00:30 the recurring job calls RefreshAccessRelationships, which chains
                    // the refresh and the index rebuild as separate jobs.
                    RecurringJob.AddOrUpdate("SecurityRuleService.RefreshAccessRelationships", () => RefreshAccessRelationships(securityRuleService, indexesDatabaseService), Cron.Daily(0, 30), recurringJobOptions);
                }

                // Duplicate cleanup is queued once on each start and also scheduled daily at
                // 04:00. The missing-rule cleanup is queued only at start.
                BackgroundJob.Enqueue(() => indexesDatabaseService.ClearDuplicateAccessesRelationships());
                RecurringJob.AddOrUpdate("IndexesDatabaseService.ClearDuplicateAccessesRelationships", () => indexesDatabaseService.ClearDuplicateAccessesRelationships(), Cron.Daily(4), recurringJobOptions);
                BackgroundJob.Enqueue(() => indexesDatabaseService.ClearAccessRelationshipsWithMissingSecurityRules());

                var archivingLogsSettings = hangfireSettings.Value.ArchivingLogs;
                // Archiving is scheduled only when the section exists and is enabled. The log path
                // used is the one filled in from NLog in ConfigureServices, and the cron
                // expression comes from settings.
                bool someNull = archivingLogsSettings == null || archivingLogsSettings.IsEnabled == false;
                if (someNull)
                {
                    RecurringJob.RemoveIfExists("ZaldeTecLogFilesArchiver.Archive");
                }
                else
                {
                    // The arguments are evaluated now and stored with the job, so a settings
                    // change takes effect only after a restart re-registers it.
                    RecurringJob.AddOrUpdate("ZaldeTecLogFilesArchiver.Archive", () => zaldeTecLogFilesArchiver.Archive(archivingLogsSettings.LogsDirectoryPath,
                            archivingLogsSettings.ArchiveFolderRelativePath, archivingLogsSettings.MaxAgeLogFileInDays),
                        archivingLogsSettings.CronExpressionStartArchiving, recurringJobOptions);
                }
                
                RecurringJob.AddOrUpdate("BackgroundProcessesService.RegistrationDateForFailed", () => backgroundProcessesService.RegistrationDateForFailed(CancellationToken.None), Cron.Daily(), recurringJobOptions);
            }
            

            app.UseCookiePolicy();

            // Routing comes first so the middlewares below run with the matched endpoint known.
            // RestoringBearerTokenMiddleware runs before authentication, so whatever it sets on
            // the request is what the JWT handler reads.
            app.UseRouting();
            app.UseMiddleware<RestoringBearerTokenMiddleware>();
            app.UseMiddleware<AuditApiMiddleware>();
            app.UseAuthentication();
            app.UseAuthorization();
            // Token lifetime and trace middlewares run after authorization, so they see the
            // authenticated user.
            app.UseMiddleware<TokenLifetimeMiddleware>();
            app.UseMiddleware<TraceEventsMiddleware>();
            // WebSocket connections are pinged every 5 seconds to keep idle connections open
            // through proxies.
            app.UseWebSockets(new WebSocketOptions{KeepAliveInterval = TimeSpan.FromSeconds(5)});

            app.UseEndpoints(endpoints => { endpoints.MapControllers(); });

            // Requests not matched by a controller fall through to wwwroot files, then the
            // frontend build files, and finally UseSpa, which returns the frontend's index page.
            app.UseStaticFiles();
            app.UseSpaStaticFiles(new StaticFileOptions()
            {
                OnPrepareResponse = context =>
                {
                    // Only index.html is marked uncacheable, so browsers fetch it again after each
                    // deployment and pick up the new asset names it references, while the other
                    // build files may still be cached.
                    if (context.File.Name == "index.html")
                    {
                        context.Context.Response.Headers[HeaderNames.CacheControl] =
                            "no-cache, no-store, must-revalidate";
                        context.Context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                        context.Context.Response.Headers[HeaderNames.Expires] = "0";
                    }
                }
            });

            app.UseSpa(spa =>
            {
                spa.Options.SourcePath = "react-frontend";
            });

            // Checks for a locally installed Chrome for PDF and page rendering and downloads the
            // default build if none is found. The download blocks startup, and any failure is
            // logged rather than thrown, so the app starts even without the browser.
            var browserFetcher = new BrowserFetcher();
            try
            {
                var installedBrowsers = browserFetcher.GetInstalledBrowsers();

                if (installedBrowsers.All(x => x.Browser != SupportedBrowser.Chrome))
                {
                    browserFetcher.DownloadAsync(PuppeteerSharp.BrowserData.Chrome.DefaultBuildId).Wait();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Can not download browser chrome");
            }
        }
        
        /// <summary>
        /// Called by the recurring job at 00:30. It queues the access-relationship refresh and
        /// chains the AccessRelationships index rebuild to it. With OnlyOnSucceededState the
        /// rebuild runs only if the refresh succeeds, so a failed refresh never leaves an index
        /// rebuilt from stale data.
        /// </summary>
        public void RefreshAccessRelationships(SecurityRuleService securityRuleService, IndexesDatabaseService indexesDatabaseService)
        {
            BackgroundJob.ContinueJobWith(
                BackgroundJob.Enqueue(() => securityRuleService.RefreshAccessRelationshipsAsync()),
                () => indexesDatabaseService.RebuildIndexesTable("AccessRelationships"),
                JobContinuationOptions.OnlyOnSucceededState);
        }

        /// <summary>
        /// Any non-empty password is accepted: a minimum length of 1 and no required character
        /// classes. Several users may share one email address.
        /// </summary>
        private static void SetIdentityOptions(IdentityOptions identityOptions)
        {
            identityOptions.Password.RequiredLength = 1;
            identityOptions.Password.RequireNonAlphanumeric = false;
            identityOptions.Password.RequireLowercase = false;
            identityOptions.Password.RequireUppercase = false;
            identityOptions.Password.RequireDigit = false;
            identityOptions.User.RequireUniqueEmail = false;
        }
        
        /// <summary>
        /// Maps the unhandled exception to a status code. AccessDeniedException gives 403, the
        /// object-not-found business exception gives 404, and any other business exception, any
        /// other exception type, or a null exception gives 500. For example, a plain
        /// InvalidOperationException yields 500.
        /// </summary>
        private static int GetErrorResponseStatusCode(Exception? ex)
        {
            return ex is BusinessException businessEx
                       ? businessEx is Exceptions.Concrete.AccessDeniedException ? StatusCodes.Status403Forbidden
                         : businessEx is Exceptions.Concrete.ObjectNotFoundExceptions.EvvivioObjectNotFoundException ? StatusCodes.Status404NotFound
                         : StatusCodes.Status500InternalServerError
                       : StatusCodes.Status500InternalServerError;
        }
    }
}
