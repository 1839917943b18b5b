/*
 * Builds the application's service container and HTTP request pipeline. ConfigureServices binds
 * settings sections and registers options validation, localization, compression, MVC with JSON and
 * FluentValidation, Hangfire storage and its job server, the EF Core contexts with Identity, data
 * protection, JWT bearer authentication and the SPA files. A few settings values it reads at once,
 * such as the database, encryption, Hangfire, cache and utilities settings, decide how those
 * registrations are made. Configure runs after the container is built. It initializes the
 * database, points Hangfire's global storage at PostgreSQL, schedules or removes recurring jobs
 * outside the Test environment, orders the middleware, and makes sure a Chrome build exists for
 * PuppeteerSharp.
 */
using System.Net;
using System.Net.WebSockets;
using Hangfire;
using Hangfire.PostgreSql;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerUI;
using ZaldeTec.Audit;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database;
using ZaldeTec.Services;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.NLog;
using Microsoft.AspNetCore.DataProtection;
using NLog;
using NLog.Layouts;
using Npgsql;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Betalgo.Ranul.OpenAI;
using Betalgo.Ranul.OpenAI.Extensions;
using PuppeteerSharp;
using PuppeteerSharp.BrowserData;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.DbContext.DataProtection;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.Middlewares;
using FluentValidation;
using LifetimeValidator = Microsoft.IdentityModel.Tokens.LifetimeValidator;
using ZaldeTec.Services.Etl.ShadowTables;
using JsonOptions = Microsoft.AspNetCore.Mvc.JsonOptions;
using JavaScriptEncoder = System.Text.Encodings.Web.JavaScriptEncoder;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Extensions;
using Microsoft.AspNetCore.CookiePolicy;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FluentValidation;
using System.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System;
using Microsoft.AspNetCore.Http.Features;
using System.IO;
using System.Collections.Generic;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using System.Linq;
using System.Text;
using System.Text.Unicode;
using System.Threading;
using ZaldeTec.Resources;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using AutoMapper;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.FileWatchers;
using ZaldeTec.Database.Extensions;
using Microsoft.AspNetCore.Authorization;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.DataHandlers.IncrementalLoad;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Core.Responses;
using System.Net.Http;
using Cronos;
using FluentValidation.AspNetCore;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Microsoft.Extensions.FileProviders;
using ZaldeTec.Core.Exceptions;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Configuration;
using static ZaldeTec.Audit.StartupExtensions.StartupExtension;

namespace ZaldeTec
{
    /// <summary>
    /// The host creates this class, calls ConfigureServices to fill the container, then calls
    /// Configure with arguments resolved from that finished container.
    /// </summary>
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
            Configuration.AddOptions<LdapSettings>(services);
            // The returned settings instances are used further down while services are still being
            // registered, before any IOptions<T> can be resolved. Examples are the connection
            // strings, the token key, the Hangfire shutdown timeout and the Swagger switches.
            DatabaseSettings databaseSettings = Configuration.AddOptions<DatabaseSettings>(services);
            MemoryCacheSettings serverSettings = Configuration.AddOptions<MemoryCacheSettings>(services);
            Configuration.AddOptions<SectionAccessSnapshotCacheSettings>(services);
            EncryptionSettings encryptionSettings = Configuration.AddOptions<EncryptionSettings>(services);
            Configuration.AddOptions<FoldersSettings>(services);
            UtilitiesSettings utilitiesSettings = Configuration.AddOptions<UtilitiesSettings>(services);
            Configuration.AddOptions<VisualizationSettings>(services);
            Configuration.AddOptions<KerberosSettings>(services);
            Configuration.AddOptions<LdapSettings>(services);
            Configuration.AddOptions<OpenIdSettings>(services);
            Configuration.AddOptions<CpmSettings>(services);
            Configuration.AddOptions<QueryConstructionSettings>(services);

            HangfireSettings hangfireSettings = Configuration.AddOptions<HangfireSettings>(services);
            Configuration.AddOptions<LoggingSettings>(services);
            Configuration.AddOptions<DataSourceSettings>(services);
            Configuration.AddOptions<PuppeteerSettings>(services);
            Configuration.AddOptions<FeatureFlagsSettings>(services);

            RulesGetterSettings rulesGetterSettings = Configuration.AddOptions<RulesGetterSettings>(services);

            //BusinessRules
            Configuration.AddOptions<CurrentScopeUserInfoSettings>(services);
            Configuration.AddOptions<AccessesSettings>(services);

            Configuration.AddOptions<VisualizationsExportSettings>(services);

            // The log directory comes from the NLog variable "path", rendered without a log event.
            // It replaces the bound value only when the ArchivingLogs section exists and that
            // variable is defined. Otherwise the configured LogsDirectoryPath is kept. Configure
            // later passes this value to the archiving job.
            services.Configure<HangfireSettings>(
                settings =>
                {
                    if (settings.ArchivingLogs != null
                        && global::NLog.LogManager.Configuration.Variables.TryGetValue("path", out Layout pathLayout))
                    {
                        settings.ArchivingLogs.LogsDirectoryPath = pathLayout.Render(logEvent: null);
                    }
                });

            // These validators run when the options value is first created. So a bad database or
            // Hangfire section fails on first resolution, for example when Configure receives
            // IOptions<DatabaseSettings>.
            services.AddTransient<IValidateOptions<DatabaseSettings>, DatabaseSettingsValidator>();
            services.AddTransient<IValidateOptions<HangfireSettings>, HangfireSettingsValidator>();
            services.AddTransient<IValidateOptions<LoggingSettings>, LoggingSettingsValidator>();
            // With ValidateOnStart, LoggingSettingsValidator runs while the host starts. Invalid
            // logging settings then stop startup instead of failing later on first use.
            services
                .AddOptionsWithValidateOnStart<LoggingSettings>();

            services.AddTransient<IValidateOptions<VisualizationsExportSettings>, VisualizationsExportSettingsValidator>();
            services
                .AddOptionsWithValidateOnStart<VisualizationsExportSettings>();

            // AppSettings is bound to the whole configuration root, not to a single section.
            services.Configure<AppSettings>(Configuration);

            services.Configure<TracingSettings>(Configuration.GetSection("Logging:Tracing"));

            // Both schema names are derived from the data warehouse sources with a fixed base
            // name. They are set here, in a Configure callback, so every consumer of
            // IOptions<DatabaseSettings> sees the generated names rather than anything bound from
            // configuration.
            services.Configure<DatabaseSettings>(settings =>
            {
                DataWarehouseSource dwhSources = settings.DataWarehouse.Sources;
                settings.DataWarehouse.ShadowTablesSchemaName
                    = DwhSchemaHelper.GenerateNameWithDataSetsSchemaName(dwhSources, "ZaldeTecShadowTables");

                settings.DataWarehouse.SectionAccessTablesSchemaName
                    = DwhSchemaHelper.GenerateNameWithDataSetsSchemaName(dwhSources, "ZaldeTecSectionAccessTables");

            });

            // Hosted services start in the order they are registered. These three start before the
            // Hangfire job server, which is registered further down.
            services.AddHostedService<LifetimeEventsHostedService>();
            services.AddHostedService<ClickhouseVersionCheckHostedService>();
            services.AddHostedService<ShadowTablesSchemaNameHostedService>();

            services.AddLocalization(options =>
            {
                options.ResourcesPath = "Resources";
            });

            // Requests whose culture cannot be matched to the supported list fall back to "ru".
            // Request and UI cultures share one list.
            services.Configure<RequestLocalizationOptions>(options =>
            {
                var supportedCultures = Constants.SUPPORTED_CULTURES;
                options.DefaultRequestCulture = new RequestCulture("ru");
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });

            // Compression is also turned on for HTTPS responses. The default compressible MIME
            // types are extended with SVG, PNG, JPEG, icon and WOFF2 types.
            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[]
                {
                    @"image/svg+xml",
                    @"image/png",
                    @"image/jpeg",
                    @"image/x-icon",
                    @"font/woff2"
                });
            });

            // Only the forwarded client address and scheme are applied. Configure puts
            // UseForwardedHeaders first so that later middleware, such as HTTPS redirection, sees
            // the client's scheme.
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders =
                    ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            });

            // Profiles are found only in assemblies already loaded into the AppDomain when this
            // line runs.
            services.AddAutoMapper(AppDomain.CurrentDomain.GetAssemblies());

            services.AddOpenAIService();
            services
                .AddControllers(options =>
                {
                    options.Filters.Add<DetailedTracingActionFilter>();
                })
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
                    options.JsonSerializerOptions.Converters.Add(new Core.JsonConverters.DateOnlyJsonConverter());
                    options.JsonSerializerOptions.MaxDepth = 0;
                })
                .AddDataAnnotationsLocalization((options) =>
                {
                    // Every type's data annotation messages are looked up in one shared resource,
                    // whatever the model type is.
                    options.DataAnnotationLocalizerProvider = (type, factory) =>
                        factory.Create(typeof(SharedResource));
                })
                .AddViewLocalization();

            services.AddValidatorsFromAssembly(Assembly.GetExecutingAssembly(), ServiceLifetime.Scoped, scanRes =>
            {
                //Валидатор для класса, который не может существовать без экземпляра родительского
                //класса и вызывается из валидатора родительского класса
                return scanRes.ValidatorType != typeof(IncrementalFieldValidator);
            });
            // Invalid models found by automatic FluentValidation are turned into responses by
            // ZaldeTecAutoValidationResultFactory instead of the library's default factory.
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


            // Both connection strings are taken from the bound database settings at registration
            // time. The first feeds Hangfire storage, the second the data protection key context.
            var connectionString = databaseSettings.GetPostgreSqlConnectionString();
            var keysConnectionString = databaseSettings.GetPostgreSqlDataProtectionKeysConnectionString();

            services
                .AddHangfire(config =>
                {
                    // This storage is what the container's Hangfire services use. Configure
                    // separately sets the global storage, with schema preparation turned on, after
                    // the database initializer has run.
                    config.UsePostgreSqlStorage(x => x.UseNpgsqlConnection(connectionString),
                        new PostgreSqlStorageOptions
                        {
                            PrepareSchemaIfNecessary = false, //Отключаем автоматическое обновление/создание т.к. оно проверки работает долго, см. CreateTableIfNotExists
                            InvisibilityTimeout = TimeSpan.FromDays(10) //Т.к. схема уже создана - значение InvisibilityTimeout непоказательно, но лучше указать сразу большое значение
                        });

                });

            services.AddHttpContextAccessor();
            services.AddSingleton<IPostgresVersionProvider, PostgresVersionProvider>();
            // This global Npgsql mapping lets arbitrary CLR objects be read from and written to
            // json/jsonb columns. It is set before any DbContext opens a connection.
            NpgsqlConnection.GlobalTypeMapper.EnableDynamicJson();
            services.AddDbContext<ZaldeTecDatabaseContext>();
            // The key context is pooled with up to 1024 instances and uses its own connection
            // string, separate from the main context.
            services.AddDbContextPool<DataProtectionKeysDbContext>(options => options.UseNpgsql(keysConnectionString), 1024);
            services.AddIdentity<ZaldeTecUser, IdentityRole>(SetIdentityOptions)
                .AddEntityFrameworkStores<ZaldeTecDatabaseContext>()
                .AddErrorDescriber<MultilanguageIdentityErrorDescriber>()
                .AddDefaultTokenProviders();

            // int.MaxValue is 2147483647, so form values, multipart bodies and multipart headers
            // may reach about 2 GiB. Server limits below apply as well.
            services.Configure<FormOptions>(options =>
            {
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
                options.MultipartHeadersLengthLimit = int.MaxValue;
            });

            // On Windows the IIS limit is 4294967296 bytes, which is 4 GiB. On other platforms
            // Kestrel gets 1024*1024*1024-1 = 1073741823 bytes, one byte under 1 GiB.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                services.Configure<IISServerOptions>(options =>
                {
                    options.MaxRequestBodySize = 4294967296;
                });
            }
            else
            {
                services.Configure<KestrelServerOptions>(options =>
                {
                    options.Limits.MaxRequestBodySize = 1024 * 1024 * 1024 - 1;
                });
            }

            ConfigureOpenTelemetry(services);

            // Trimming the trailing separator gives the same application name for "C:\app\" and
            // "C:\app". Data protection isolates keys by application name, so instances with the
            // same content root can read each other's protected payloads from the shared key
            // table.
            string contentRootFolder = WebHostEnvironment.ContentRootPath.TrimEnd(Path.DirectorySeparatorChar);
            services.AddDataProtection()
                .SetApplicationName(contentRootFolder)
                .PersistKeysToDbContext<DataProtectionKeysDbContext>();

            // The internal API document is registered only when IncludeInternalApi is set.
            // Configure adds the matching v0 UI endpoint under the same condition.
            if (utilitiesSettings.UseSwagger)
                services.AddSwagger(utilitiesSettings.IncludeInternalApi);

            // The Hangfire job server is registered by hand so its options can be set and its
            // collaborators taken from the container. It becomes another hosted service that
            // starts and stops with the host.
            services.AddSingleton<IHostedService>(
                provider =>
                {
                    // The configured shutdown timeout is raised to at least 15 seconds. A setting
                    // of 5 gives 15, and a setting of 30 stays 30.
                    var shutdownTimeoutSeconds = Math.Max(hangfireSettings.ShutdownTimeoutSeconds, 15);
                    BackgroundJobServerOptions? options = new()
                    {
                        CancellationCheckInterval = TimeSpan.FromSeconds(1),
                        WorkerCount = 50,
                        ServerCheckInterval = TimeSpan.FromSeconds(15),
                        HeartbeatInterval = TimeSpan.FromSeconds(15),
                        ShutdownTimeout = TimeSpan.FromSeconds(shutdownTimeoutSeconds)
                    };

                    // The storage falls back to the static JobStorage.Current when the container
                    // holds none. The options' activator, filter provider and time zone resolver
                    // come from the container only when they are not already set.
                    JobStorage? storage = provider.GetService<JobStorage>() ?? JobStorage.Current;
                    IEnumerable<IBackgroundProcess> processes = provider.GetServices<IBackgroundProcess>();
                    options.Activator = options.Activator ?? provider.GetService<JobActivator>();
                    options.FilterProvider = options.FilterProvider ?? provider.GetService<IJobFilterProvider>();
                    options.TimeZoneResolver = options.TimeZoneResolver ?? provider.GetService<ITimeZoneResolver>();
                    IBackgroundJobFactory? factory = provider.GetService<IBackgroundJobFactory>();
                    IBackgroundJobPerformer? performer = provider.GetService<IBackgroundJobPerformer>();
                    IBackgroundJobStateChanger? stateChanger = provider.GetService<IBackgroundJobStateChanger>();
                    // The job factory, performer and state changer are passed either as a complete
                    // set or all as null. The server never receives a mix of container-provided
                    // and missing parts.
                    if (factory == null || performer == null || stateChanger == null)
                    {
                        factory = null;
                        performer = null;
                        stateChanger = null;
                    }
                    return new BackgroundJobServerHostedService(storage, options, processes, factory, performer, stateChanger);
                });

            string secretKey = encryptionSettings.TokenKey;

            // The signing key is the UTF-8 bytes of the configured token key. Tokens signed with
            // any other key fail ValidateIssuerSigningKey.
            var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secretKey));

            services.AddAuthentication("Bearer")
                .AddJwtBearer(options =>
                {
                    options.RequireHttpsMetadata = true;
                    // Only the signature and expiry are checked; issuer, audience and actor are
                    // not. The custom LifetimeValidator replaces the default one, so no clock skew
                    // is added and the not-before time is ignored. A token that expired ten
                    // seconds ago is rejected, and a token with no expiry is always rejected.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        LifetimeValidator = (before, expires, token, param) =>
                            expires != null && expires > DateTime.UtcNow,
                        ValidateAudience = false,
                        ValidateIssuer = false,
                        ValidateActor = false,
                        ValidateLifetime = true,
                        IssuerSigningKey = securityKey,
                        ValidateIssuerSigningKey = true
                    };
                });

            services.AddAuthorization();

            // Cache registration uses the memory cache settings and the rules getter settings read
            // above.
            services.AddCache(serverSettings, rulesGetterSettings);

            services.AddServices(WebHostEnvironment.EnvironmentName);

            services.AddRepository();

            services.AddAudit();

            // In production, the React files will be served from this directory
            services.AddSpaStaticFiles(configuration => { configuration.RootPath = "react-frontend/build"; });
        }

        private void ConfigureOpenTelemetry(IServiceCollection services)
        {
        }

        /// <summary>
        /// The host resolves every parameter here from the built container before the body runs.
        /// Any constructor work in these services therefore happens before the database initializer
        /// is called.
        /// </summary>
        public void Configure(
            IApplicationBuilder app, IWebHostEnvironment env,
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
            ISecurityRuleService securityRuleService,
            IAuditService auditService,
            IBackgroundProcessesService backgroundProcessesService,
            ZaldeTecLogFilesArchiver zaldeTecLogFilesArchiver,
            ILogStorageOrchestrator auditServiceOrc,
            IShadowTablesCleanable shadowTablesCleaner,
            ISectionAccessTablesCleanable sectionAccessTablesCleaner,
            IFileClusterConfigsWatcher fileClusterConfigsWatcher)
        {
            // The database is initialized before Hangfire's global storage is configured below,
            // and the initializer is disposed as soon as it is done.
            dbInitializer.Initialize();
            dbInitializer.Dispose();
            // This sets JobStorage.Current with schema preparation enabled. The static
            // RecurringJob calls further down use this storage.
            GlobalConfiguration.Configuration.UsePostgreSqlStorage(x => x.UseNpgsqlConnection(databaseSettings.Value.GetPostgreSqlConnectionString()),
                new PostgreSqlStorageOptions()
                {
                    PrepareSchemaIfNecessary = true
                });
            app.UseForwardedHeaders();
            // In Development, any origin may call the API with credentials, and cross-origin
            // scripts may read the WWW-Authenticate and X-Rows-Limit-Reached headers. Outside
            // Development only HSTS is added.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseCors(x => x
                    .AllowAnyMethod()
                    .AllowAnyHeader()
                    .SetIsOriginAllowed(origin => true) // allow any origin
                    .AllowCredentials()); // allow credentials

                app.Use(async (context, next) =>
                {
                    // Include WWW-Authenticate header to avoid CORS related issues with error handling
                    var stringValues = new StringValues(new[]
                    {
                        HeaderNames.WWWAuthenticate,
                        "X-Rows-Limit-Reached"
                    });

                    context.Response.Headers.Append(HeaderNames.AccessControlExposeHeaders, stringValues);
                    await next();
                });
            }
            else
            {
                app.UseHsts();
            }

            // The request id header is appended before next() runs, while the response has not
            // started and headers can still be changed.
            app.Use(async (context, next) =>
            {
                var zaldeTecRequestId = RequestId.GetRequestId(context);
                context.Response.Headers.Append("X-Request-ID", zaldeTecRequestId);
                await next();
            });

            // The exception handler clears the response before it runs. The X-Request-ID header is
            // therefore appended again here so error responses still carry it. The body is always
            // JSON with the exception message and the current activity id.
            app.UseExceptionHandler(exceptionHandlerApp =>
            {
                exceptionHandlerApp.Run(async context =>
                {
                    IExceptionHandlerPathFeature? pathFeature =
                        context.Features.Get<IExceptionHandlerPathFeature>();

                    context.Response.ContentType = @"application/json";
                    // When no error feature is present, pathFeature?.Error is null and the status
                    // code becomes 500.
                    context.Response.StatusCode = GetErrorResponseStatusCode(pathFeature?.Error);

                    var zaldeTecRequestId = RequestId.GetRequestId(context);
                    context.Response.Headers.Append("X-Request-ID", zaldeTecRequestId);

                    await context.Response.WriteAsJsonAsync(
                        new ErrorResponse(@"An unhandled exception has occurred while executing the request",
                            new Dictionary<string, string?> { { "message", pathFeature?.Error.Message } }, Activity.Current?.Id));
                });
            });

            // The external document is always listed, and the v0 document only with
            // IncludeInternalApi. The UI is served under /swagger and injects two scripts from the
            // static file paths given.
            if (utilitiesSettings.Value.UseSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(options =>
                {
                    if (utilitiesSettings.Value.IncludeInternalApi)
                    {
                        options.SwaggerEndpoint(@"/swagger/v0/swagger.json", @"v0");
                    }
                    options.SwaggerEndpoint(@"/swagger/external/swagger.json", @"external");
                    options.RoutePrefix = "swagger";
                    options.InjectJavascript("/swagger-ui/custom.js", "text/javascript");
                    options.InjectJavascript("/swagger-ui/docs/rapipdf-min.js", "text/javascript");
                });
            }

            // The Hangfire dashboard is mounted at /jobs only when UseHangfireUI is enabled.
            if (utilitiesSettings.Value.UseHangfireUI)
            {
                app.UseHangfireDashboard("/jobs", new DashboardOptions()
                { DashboardTitle = "ZALDETEC Background jobs" });
            }

            // The options configured in ConfigureServices are read from the container here, so the
            // default "ru" culture and the supported cultures apply to every later middleware.
            var localizationOptions = app.ApplicationServices.GetService<IOptions<RequestLocalizationOptions>>();
            app.UseRequestLocalization(localizationOptions.Value);

            app.UseResponseCompression();

            app.UseHttpsRedirection();

            //client access to images
            var imageStorage = foldersSettings.Value.ImageStorage;
            // A relative folder setting is combined with the content root, so "images" becomes
            // "<content root>/images". An absolute setting is used as given by Path.Combine. The
            // folder is created first because PhysicalFileProvider needs an existing directory.
            // Files are then served under /uploaded_images.
            if (!String.IsNullOrEmpty(imageStorage))
            {
                var absolutePath = Path.Combine(WebHostEnvironment.ContentRootPath, imageStorage);
                if (!Directory.Exists(absolutePath))
                {
                    Directory.CreateDirectory(absolutePath);
                }

                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(absolutePath),
                    RequestPath = new PathString("/uploaded_images")
                });
            }

            Path.GetTempFileName();

            //client access to artefacts 
            var artefactsStorage = foldersSettings.Value.BackgroundProcessArtefacts;
            // The same rules apply to background process artefacts, which are served under
            // /uploaded_artefacts.
            if (!String.IsNullOrEmpty(artefactsStorage))
            {
                var absolutePath = Path.Combine(WebHostEnvironment.ContentRootPath, artefactsStorage);
                if (!Directory.Exists(absolutePath))
                {
                    Directory.CreateDirectory(absolutePath);
                }

                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(absolutePath),
                    RequestPath = new PathString("/uploaded_artefacts")
                });
            }

            // Every recurring job below uses the server's local time zone, so Cron.Daily() fires
            // at local midnight.
            var run = new RecurringJobOptions { TimeZone = TimeZoneInfo.Local };

            // Added globally, this filter applies to every job. A job that exhausts its automatic
            // retries is deleted instead of being left in the failed state.
            GlobalJobFilters.Filters.Add(new AutomaticRetryAttribute { OnAttemptsExceeded = AttemptsExceededAction.Delete });

            // These ids are removed on every start, so storage keeps no job under them. The ids
            // registered below differ from them, for example
            // "RebuildIndexesTable.EvvivioUserTokens" and not "RebuildIndexesTable.UserTokens".
            RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexesTable");
            RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexesTable.UserTokens");
            RecurringJob.RemoveIfExists("UsersService.ImportUsersFromActiveDirectory");
            RecurringJob.RemoveIfExists("SecurityRuleService.RefreshAccessRelationships");
            RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexesTable.AccessRelationships");
            RecurringJob.RemoveIfExists("IndexesDatabaseService.ClearDuplicateAccessesRelationships");
            RecurringJob.RemoveIfExists("IndexesDatabaseService.RebuildIndexByName");
            RecurringJob.RemoveIfExists("UserTokenService.ClearUserKerberosTicketsAsync");

            // In the Test environment no recurring job is added or removed below, and
            // expired-token jobs are not cleared.
            if (env.EnvironmentName != "Test")
            {
                // This call is waited on synchronously, so it finishes before any recurring job is
                // registered.
                userTokenService.ClearScheduledJobsWithExpiredTokensAsync(CancellationToken.None).GetSynchronousResult(CancellationToken.None);

                RecurringJob.AddOrUpdate(
                    nameof(LicensesService)
                    + ".CheckUserLicensesValidity",
                    () => licensesService.CheckUserLicensesValidity(CancellationToken.None),
                    Cron.Daily(),
                    run);

                RecurringJob.AddOrUpdate(
                    nameof(FilesService)
                    + ".ClearTempFiles",
                    () => filesService.ClearTempFiles(CancellationToken.None),
                    Cron.Daily(),
                    run);

                // The job id is built from nameof(UsersService), giving
                // "UsersService.ClearUserTokensAsync", even though the job calls the user token
                // service. Renaming the id would leave the old job stored under its previous id.
                RecurringJob.AddOrUpdate(
                    nameof(UsersService)
                    + "."
                    + nameof(UserTokenService.ClearUserTokensAsync),
                    () => userTokenService.ClearUserTokensAsync(CancellationToken.None),
                    Cron.Daily(),
                    run);

                RecurringJob.AddOrUpdate(
                    "AuditService.ClearSecurityAuditRecords",
                    () => auditServiceOrc.ArchiveSecurityAuditRecordsAsync(CancellationToken.None),
                    Cron.Daily(),
                    run);

                RecurringJob.AddOrUpdate(
                    $"{nameof(DataSetsService)}.ClearDataTransferJobInfos",
                    () => dataSetsService.ClearDataTransferJobInfosAsync(CancellationToken.None),
                   Cron.Daily(),
                   run);

                // This builds the id
                // "IndexesDatabaseService.RebuildIndexesTable.AdminAccessRelationships". The index
                // name is passed as a string argument that Hangfire stores with the job.
                RecurringJob.AddOrUpdate(
                    $"{nameof(IndexesDatabaseService)}.RebuildIndexesTable.{nameof(IndexName.AdminAccessRelationships)}",
                    () => indexesDatabaseService.RebuildIndexesTableAsync(nameof(IndexName.AdminAccessRelationships), CancellationToken.None),
                    Cron.Daily(),
                    run);

                RecurringJob.AddOrUpdate(
                   $"{nameof(IndexesDatabaseService)}.RebuildIndexesTable.{nameof(IndexName.EvvivioUserTokens)}",
                   () => indexesDatabaseService.RebuildIndexesTableAsync(nameof(IndexName.EvvivioUserTokens), CancellationToken.None),
                   Cron.Daily(),
                   run);

                // очистка ClickHouse таблиц ZaldeTecShadowTables и SectionAccessTables
                if (databaseSettings != null && databaseSettings.Value.CheckCLickHouseIsDwh())
                {
                    // The ClickHouse cleanup jobs exist only when ClickHouse is the data
                    // warehouse. Otherwise the same ids are removed, so a schedule left from an
                    // earlier ClickHouse configuration stops running.
                    RecurringJob.AddOrUpdate(
                        $"{nameof(IShadowTablesCleanable)}.{nameof(IShadowTablesCleanable.DeleteUnusedShadowTablesAsync)}",
                        () => shadowTablesCleaner.DeleteUnusedShadowTablesAsync(CancellationToken.None),
                        Cron.Daily(),
                        run);
                    RecurringJob.AddOrUpdate(
                        $"{nameof(ISectionAccessTablesCleanable)}.{nameof(ISectionAccessTablesCleanable.DeleteUnusedSectionAccessTablesAsync)}",
                        () => sectionAccessTablesCleaner.DeleteUnusedSectionAccessTablesAsync(CancellationToken.None),
                        Cron.Daily(),
                        run);
                }
                else
                {
                    RecurringJob.RemoveIfExists(
                        $"{nameof(IShadowTablesCleanable)}.{nameof(IShadowTablesCleanable.DeleteUnusedShadowTablesAsync)}");
                    RecurringJob.RemoveIfExists(
                        $"{nameof(ISectionAccessTablesCleanable)}.{nameof(ISectionAccessTablesCleanable.DeleteUnusedSectionAccessTablesAsync)}");
                }

                // Hangfire evaluates the call arguments when the job is registered and stores
                // them. The directory, archive path and maximum age are therefore fixed until the
                // next start re-registers the job. The cron expression also comes from settings
                // instead of Cron.Daily().
                var hangfireSettingsCurrentValue = hangfireSettings.Value;
                var archivingLogsSettings = hangfireSettingsCurrentValue.ArchivingLogs;
                // When archiving is missing or disabled, the job id is removed so a job registered
                // on an earlier start does not keep running.
                if (archivingLogsSettings == null || !archivingLogsSettings.IsEnabled)
                {
                    RecurringJob.RemoveIfExists(
                    $"{nameof(ZaldeTecLogFilesArchiver)}.Archive");
                }
                else
                {
                    RecurringJob.AddOrUpdate(
                        $"{nameof(ZaldeTecLogFilesArchiver)}.Archive",
                        () => zaldeTecLogFilesArchiver.ArchiveAsync(archivingLogsSettings.LogsDirectoryPath,
                            archivingLogsSettings.ArchiveFolderRelativePath,
                            archivingLogsSettings.MaxAgeLogFileInDays, CancellationToken.None),
                        archivingLogsSettings.CronExpressionStartArchiving,
                        run);
                }

                RecurringJob.AddOrUpdate(
                    "BackgroundProcessesService.RegistrationDateForFailed",
                    () => backgroundProcessesService.RegistrationDateForRangeOfFailedAsync(CancellationToken.None),
                    Cron.Daily(),
                    run);
            }

            app.UseCookiePolicy();
            app.UseRouting();
            // These middlewares run after routing and before authentication. Whatever they change
            // on the request is already in place when the bearer handler reads it.
            app.UseMiddleware<RestoringBearerTokenMiddleware>();
            app.UseMiddleware<TraceEventsMiddleware>();
            app.UseMiddleware<AuditApiMiddleware>();

            app.UseAuthentication();
            app.UseAuthorization();
            // This middleware runs after authentication and authorization, so it sees the
            // authenticated user.
            app.UseMiddleware<TokenLifetimeMiddleware>();
            // WebSocket connections get a keep-alive ping every 5 seconds.
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(5) });
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // Requests not matched by an endpoint fall through to the web root static files, then
            // to the built SPA files, and finally to UseSpa, which serves the SPA's default page.
            app.UseStaticFiles();
            app.UseSpaStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = context =>
                {
                    // Only index.html is marked as not cacheable, so clients fetch the current
                    // page after a new build. Other SPA files keep the default caching headers.
                    if (context.File.Name == "index.html")
                    {
                        context.Context.Response.Headers[HeaderNames.CacheControl] = "no-cache, no-store, must-revalidate";
                        context.Context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                        context.Context.Response.Headers[HeaderNames.Expires] = "0";
                    }
                }
            });
            app.UseSpa(spa =>
            {
                spa.Options.SourcePath = "react-frontend";
                // The default page served for unmatched routes gets the same no-cache headers as
                // index.html.
                spa.Options.DefaultPageStaticFileOptions = new StaticFileOptions
                {
                    OnPrepareResponse = context =>
                    {
                        context.Context.Response.Headers[HeaderNames.CacheControl] = "no-cache, no-store, must-revalidate";
                        context.Context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                        context.Context.Response.Headers[HeaderNames.Expires] = "0";
                    }
                };
            });

            // The Chrome download is started only when no installed Chrome browser is found.
            // Wait() blocks startup until the download ends.
            var chromeDownloader = new BrowserFetcher();
            try
            {
                if (chromeDownloader.GetInstalledBrowsers().All(x => x.Browser != SupportedBrowser.Chrome))
                {
                    chromeDownloader.DownloadAsync(Chrome.DefaultBuildId).Wait();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Can not download browser chrome");
            }
        }

        /// <summary>
        /// Passwords need at least one character and no particular character classes, and several
        /// users may share an email address.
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
        /// A BusinessException gives 403 for AccessDeniedException, 404 for
        /// EvvivioObjectNotFoundException and 500 otherwise. Any other exception, or null, gives
        /// 500.
        /// </summary>
        private static int GetErrorResponseStatusCode(Exception? ex)
        {
            if (ex is BusinessException)
            {
                // The switch matches on runtime type, so subclasses of AccessDeniedException or
                // EvvivioObjectNotFoundException map to 403 or 404 as well.
                var result = ex switch
                {
                    AccessDeniedException => (int)HttpStatusCode.Forbidden,
                    EvvivioObjectNotFoundException => (int)HttpStatusCode.NotFound,
                    _ => (int)HttpStatusCode.InternalServerError
                };

                return result;
            }
            return (int)HttpStatusCode.InternalServerError;
        }
    }
}
