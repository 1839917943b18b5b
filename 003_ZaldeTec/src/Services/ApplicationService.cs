/*
 * Manages applications that live in directories: creating, updating, listing, deleting and copying
 * them, and saving their dashboards, data-source links and model relationships. Each public
 * operation loads its entities through the shared database context and checks permissions through
 * the resource service before changing anything. Most write paths record an audit event for both
 * failures and successes. Some of these audit records need store-generated ids, so they are
 * written after SaveChangesAsync. Read paths return untracked entities or a view model whose
 * access-modifier strings tell the client which child actions the current user may perform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using EntityFrameworkCore.Triggered;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Constants;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.ApplicationsDTOs;
using ZaldeTec.DTOs.DashboardsDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.ApplicationsViewModels;
using ZaldeTec.ViewModels.ApplicationsViewModels.ApplicationDataSourceViewModels;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Stateless apart from its injected collaborators. All of them share the one database context,
    /// so changes staged by one helper are saved by whichever SaveChangesAsync runs next.
    /// </summary>
    public sealed class ApplicationService
    {
        //Services
        private readonly AuditService _auditService;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ResourceService _resourceService;
        private readonly DataSetsService _dataSetsService;
        private readonly IMapper _mapper;
        private readonly DirectoriesService _directoriesService;
        private readonly RestrictionsService _restrictionsService;
        private readonly UsersService _usersService;

        public ApplicationService(ZaldeTecDatabaseContext db, AuditService auditService, ResourceService resourceService,
            DataSetsService dataSetsService, IMapper mapper, DirectoriesService directoriesService,
            RestrictionsService restrictionsService, UsersService usersService)
        {
            _db = db;
            _auditService = auditService;
            _resourceService = resourceService;
            _dataSetsService = dataSetsService;
            _mapper = mapper;
            _directoriesService = directoriesService;
            _restrictionsService = restrictionsService;
            _usersService = usersService;
        }

        /// <summary>
        /// Returns the decoded bytes for a base64 icon string. If the text is not valid base64, the
        /// FormatException is turned into an error result rather than thrown.
        /// </summary>
        public IOperationResult<byte[]> CheckFileIcon(ApplicationViewModel applicationModel)
        {
            try
            {
                var file = Convert.FromBase64String(applicationModel.Icon);
                return OperationResult.Success(file);
            }
            catch (FormatException e)
            {
                return OperationResult.Error<byte[]>(e);
            }
        }

        /// <summary>
        /// The caller needs Update permission on the target directory, not Create permission on the
        /// application. A missing directory or a denied check is audited with a null entity id,
        /// because nothing has been stored yet.
        /// </summary>
        public async Task<IOperationResult<Models.Application>> CreateApplication(ApplicationViewModel applicationModel, string userId, string createdBy)
        {
            var directory = _db.Directories.Include(d => d.Applications).SingleOrDefault(a => a.Id == applicationModel.DirectoryId);
            if (directory == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name,null, "Failed", "Directory is not found");
                return OperationResult.NotFound<Models.Application>();
            }

            if (!await _resourceService.IsResourceAccessible(userId, ResourceType.Directory, directory.Id.ToString(), ZaldeTecOperations.Update))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, null, "Failed", "Access Denied");
                return OperationResult.AccessDenied<Models.Application>();
            }

            // FirstAsync throws if no time-zone restriction row exists, and Values.First() throws
            // if that row has no values. Creation therefore requires this restriction to be
            // configured.
            var timezoneConst = await _db.Restrictions
                .Where(x => x.RestrictionType == RestrictionsType.TimeZone)
                .Include(x => x.Values)
                .FirstAsync();

            // IsFullFeatured is fixed at creation time. It is false only when the first time-zone
            // value equals ZaldeTecConstants.ARZamanKod, and UpdateApplicationAsync never
            // recalculates it.
            var isFullFeatured = false;

            if (timezoneConst.Values.First().Value != ZaldeTecConstants.ARZamanKod)
            {
                isFullFeatured = true;
            }

            // A null or empty icon string is stored as a null icon. Any other string is decoded,
            // and malformed base64 throws here because this path does not go through
            // CheckFileIcon.
            var entity = new Models.Application
            {
                Name = applicationModel.Name,
                Description = applicationModel.Description,
                DirectoryId = applicationModel.DirectoryId,
                Icon = string.IsNullOrEmpty(applicationModel.Icon) ? null : Convert.FromBase64String(applicationModel.Icon),
                OwnerId = userId,
                OperationState = "вставка",
                UpdatedBy = createdBy,
                IsFullFeatured = isFullFeatured
            };

            await _db.Applications.AddAsync(entity);

            // The save must come before the success audit, because entity.Id is only filled in
            // once the database has generated the key.
            await _db.SaveChangesAsync();
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, entity.Id, "Success", null);

            return OperationResult.Success(entity);
        }

        /// <summary>
        /// The application is searched for only among the applications of the directory named in
        /// the view model. If that directory exists but does not contain applicationId, the result
        /// is NotFound. DirectoryId itself is never changed here, so this method cannot move an
        /// application.
        /// </summary>
        public async Task<OperationResult<Models.Application>> UpdateApplicationAsync(string userId, int applicationId,
            ApplicationViewModel applicationViewModel)
        {
            var directory = await _db.Directories
                .Include(d => d.Applications)
                .SingleOrDefaultAsync(a => a.Id == applicationViewModel.DirectoryId);

            if (directory == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationViewModel.Name, applicationId, "Failed", "Directory is not found");
                return OperationResult.NotFound<Models.Application>();
            }

            var application = directory.Applications.FirstOrDefault(f => f.Id == applicationId);
            if (application == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationViewModel.Name, applicationId, "Failed", "Application is not found");
                return OperationResult.NotFound<Models.Application>();
            }

            // The directory is checked only for existence. Permission is checked on the
            // application itself, with the Update operation.
            if (!await _resourceService.IsResourceAccessible(userId, ResourceType.Application,
                    applicationId.ToString(), ZaldeTecOperations.Update))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name, application.Id, "Failed", "Access Denied");
                return OperationResult.AccessDenied<Models.Application>();
            }

            application.Name = applicationViewModel.Name;
            application.Description = applicationViewModel.Description;
            // DateModified is stamped in UTC on every successful update, even if no field actually
            // changed.
            application.DateModified = DateTime.UtcNow;
            // An empty icon in the view model clears any stored icon, so a client has to resend
            // the current icon to keep it.
            application.Icon = string.IsNullOrEmpty(applicationViewModel.Icon)
                ? null
                : Convert.FromBase64String(applicationViewModel.Icon);

            _db.Applications.Update(application);
            await _db.SaveChangesAsync();
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name, application.Id, "Success");

            return OperationResult.Success(application);
        }

        public async Task<OperationResult<List<Models.Application>>> GetApplicationsByDirectoryIdAsync(
            ClaimsPrincipal user,
            int directoryId, string searchText = null)
        {
            // Existence and read permission on the directory are decided by the directory service.
            // Its status is mapped onto this method's result type, and any status other than
            // Success, NotFound or AccessDenied throws ArgumentOutOfRangeException.
            var directoryOperationResult = await _directoriesService.GetDirectoryByIdAsync(user, directoryId);

            DirectoryDTO directoryDTO;
            switch (directoryOperationResult.Status)
            {
                case StatusOperation.Success:
                    directoryDTO = directoryOperationResult.Result;
                    break;
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<List<Models.Application>>();
                case StatusOperation.AccessDenied:
                    return OperationResult.AccessDenied<List<Models.Application>>();
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var query = _db.Applications.Where(x => x.DirectoryId == directoryId);

            // The search text is first passed through Parser.GetRegexSymbols and then used as a
            // case-insensitive regular expression against the application name. A null or empty
            // search text applies no name filter.
            if (!string.IsNullOrEmpty(searchText))
            {
                var trimmedText = Parser.GetRegexSymbols(searchText);
                query = query.Where(a => Regex.IsMatch(a.Name, trimmedText, RegexOptions.IgnoreCase));
            }

            // Per-application read filtering is skipped for personal directories and for
            // administrators. Everyone else sees only the applications the resource service marks
            // as readable.
            if (!directoryDTO.IsPersonal && !user.IsAdmin())
            {
                query = await _resourceService.GetAccessibleResources(user, ResourceType.Application, query,
                    ZaldeTecOperations.Read);
            }
            
            return OperationResult.Success(await query.AsNoTracking().ToListAsync());
        }

        /// <summary>
        /// Builds a two-level tree of non-personal directories with their applications. Both levels
        /// are filtered by the caller's permissions, and the results are returned as untracked
        /// entities.
        /// </summary>
        public async Task<IEnumerable<Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user)
        {
            var directoriesQuery = _db.Directories.Where(d => d.DirectoryType != DirectoryType.Personal);

            directoriesQuery =
                await _resourceService.GetAccessibleResources(user, ResourceType.Directory, directoriesQuery,
                    ZaldeTecOperations.Read);

            var directories = await directoriesQuery.AsNoTracking().ToListAsync();

            // If no directory is readable, the method returns the empty list straight away and
            // skips the application query.
            if (!directories.Any())
            {
                return directories;
            }

            // The join uses the permission-filtered directory query rather than the materialised
            // list, so the filter is composed into a single database query.
            var applicationQuery =
                from application in _db.Applications
                join directory in directoriesQuery on application.DirectoryId equals directory.Id
                select application;

            // The two filters apply in sequence, so an application appears only if the user has
            // both Read and Export permission. An application that is readable but not exportable
            // is left out of the tree.
            applicationQuery = await _resourceService.GetAccessibleResources(user, ResourceType.Application,
                applicationQuery, ZaldeTecOperations.Read);
            applicationQuery = await _resourceService.GetAccessibleResources(user, ResourceType.Application,
                applicationQuery, ZaldeTecOperations.Export);

            var applications = await applicationQuery.AsNoTracking().ToListAsync();

            // Applications are grouped in memory by DirectoryId. Each directory's Applications
            // collection is replaced, and a directory with no permitted applications gets an empty
            // list.
            foreach (var directory in directories)
            {
                directory.Applications = applications.Where(x => x.DirectoryId == directory.Id).ToList();
            }

            return directories;
        }

        public async Task<IOperationResult<ApplicationInfoExportViewModel>> GetApplicationByIdAsync(int id,
            string userId)
        {
            // The Directory is included because CreateApplicationInfoViewModel reads its type,
            // owner and lock flag.
            var application = await _db.Applications
                .Include(x => x.Directory)
                .FirstOrDefaultAsync(a => a.Id == id);

            if (application == null)
                return OperationResult.NotFound<ApplicationInfoExportViewModel>();

            var applicationExportViewModel = await CreateApplicationInfoViewModel(userId, application);

            return OperationResult.Success(applicationExportViewModel);
        }

        /// <summary>
        /// The record is loaded before the permission check, so a missing id is audited with the
        /// placeholder name "&lt;unknown&gt;". An existing record that the user may not delete is
        /// audited under its real name.
        /// </summary>
        public async Task<IOperationResult> DeleteApplicationAsync(ClaimsPrincipal user, int applicationId)
        {
            var entityResult = await _db.Applications.SingleOrDefaultAsync(a => a.Id == applicationId);
            if (entityResult == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", "<unknown>", applicationId, "Failed", "Dashboard is not found");
                return OperationResult.NotFound();
            }

            // Deletion requires the Delete operation on the application resource.
            if (!await _resourceService.IsResourceAccessible(user.GetUserId(), ResourceType.Application,
                    entityResult.Id.ToString(), ZaldeTecOperations.Delete))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", entityResult.Name, entityResult.Id, "Failed", "Access Denied");
                return OperationResult.AccessDenied();
            }

            _db.Applications.Remove(entityResult);
            await _db.SaveChangesAsync();
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", entityResult.Name, entityResult.Id, "Success");

            return OperationResult.Success(message: "Successfully deleted");
        }

        /// <summary>
        /// Produces the export view model in three steps: it works out the main data source, checks
        /// that the application's model relationships are consistent, and computes per-user access
        /// strings for the application and its child resource kinds.
        /// </summary>
        public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModel(string userId,
            Models.Application application)
        {
            var dataSourcesQuery = _db.ApplicationDataSources
                .Include(x => x.DataSource)
                .Where(w => w.ApplicationId == application.Id);

            var dataSources = await dataSourcesQuery.ToArrayAsync();


            DataSource mainDataSource;

            // If any linked data source is not direct, the main source becomes the data warehouse
            // returned by the data sets service. Otherwise it is the first linked source, or null
            // when there are none, in which case DatasourceId becomes 0.
            if (dataSources.Any(a => a.DataSource.IsDirect == false))
            {
                mainDataSource = await _dataSetsService.GetDwhAsync();
            }
            else
            {
                mainDataSource = dataSources.FirstOrDefault()?.DataSource;
            }

            var modelRelationships = await _db.ModelRelationships.Where(x => x.ApplicationId == application.Id)
                .Include(x => x.LeftField)
                .ThenInclude(d => d.DataSet)
                .ThenInclude(d => d.DataSource)
                .Include(x => x.RightField)
                .ThenInclude(d => d.DataSet)
                .ThenInclude(d => d.DataSource)
                .ToListAsync();

            IDatabaseSource databaseSourceHandler = null;

            // A single handler, taken from the data source of the first relationship's left field,
            // validates every relationship. With no relationships the handler stays null and is
            // never called.
            if (modelRelationships.Any())
            {
                databaseSourceHandler =
                    _dataSetsService.GetDatabaseSourceHandler(modelRelationships[0].LeftField.DataSet.DataSource);
            }

            // With no relationships the model counts as valid. Validation stops at the first
            // relationship that fails or throws, so one bad link marks the whole model invalid.
            var isModelValid = true;
            foreach (var relationship in modelRelationships)

            {
                try
                {
                    isModelValid = await databaseSourceHandler.ValidateModelConnection(relationship.LeftFieldId,
                        relationship.RightFieldId, relationship.ModelRelationshipType);
                    if (isModelValid == false)
                    {
                        break;
                    }
                }
                catch
                {
                    isModelValid = false;
                    break;
                }
            }

            return new ApplicationInfoExportViewModel
            {
                ApplicationId = application.Id,
                ApplicationOriginalId = application.OriginalId,
                Name = application.Name,
                Description = application.Description,
                DirectoryId = application.DirectoryId,
                Icon = application.Icon != null ? Convert.ToBase64String(application.Icon) : null,
                IsModelValid = isModelValid,
                DatasourceId = mainDataSource?.Id ?? 0,
                DatasourceName = mainDataSource?.Name,
                AccessModifiers = new ResourceModifierViewModel
                {
                    Self = await _resourceService.GetAccessOperationsResourceById(userId, ResourceType.Application,
                        application.Id.ToString()),
                    Children = new Dictionary<string, string>
                    {
                        {
                            "dashboard",
                            await _resourceService.IsResourceCreationAccessible(userId,
                                ResourceType.Dashboard)
                                ? "C"
                                : ""
                        },
                        {
                            "model",
                            await _resourceService.IsResourceAccessible(userId,
                                ResourceType.DataSource, application.Id.ToString(),
                                ZaldeTecOperations.Read)
                                ? application.Directory.DirectoryType == DirectoryType.Personal &&
                                  application.Directory.OwnerId == userId && !application.Directory.Locked
                                    ? "CRU"
                                    : await _resourceService.IsResourceAccessible(
                                          userId, ResourceType.DataSource,
                                          application.Id.ToString(),
                                          ZaldeTecOperations.Update)
                                      ? "RU"
                                      : "R"
                                : ""
                        },
                        {
                            "mapData",
                            application.Directory.DirectoryType == DirectoryType.Personal &&
                            application.Directory.OwnerId == userId && !application.Directory.Locked
                                ? "RU"
                                : ""
                        },
                        {
                            "theme",
                            await _resourceService.IsResourceCreationAccessible(userId,
                                ResourceType.Theme)
                                ? "C"
                                : ""
                        },
                        {
                            "visualization",
                            await _resourceService.IsResourceCreationAccessible(userId,
                                ResourceType.Visualization)
                                ? "C"
                                : ""
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Applies a batch of client-side changes to an application. Dashboards are handled first,
        /// one save per dashboard. The application's links and relationships are then adjusted in a
        /// fixed order and saved, followed by the guid step and an optional reset of the info-model
        /// flag.
        /// </summary>
        public async Task<IOperationResult> SaveApplicationRelatedData(ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin)
        {

            // When tabs are disabled, at most one dashboard may survive the batch. For example,
            // three dashboards with one marked Delete leave two, and the request is refused. A
            // null Settings skips this check.
            if (applicationParameters.Settings != null && applicationParameters.Settings.isTabsEnabled == false &&
                applicationParameters.Dashboards.Where(x => x.State != OperationState.Delete).Count() >= 2)
            {
                return OperationResult.Forbidden("Нельзя создать больше одного дашборда в отчете без вкладок.");
            }

            // Each dashboard marked Delete or Insert is handed to its Run handler and saved
            // immediately, before the application row is loaded. Dashboards in any other state
            // only trigger an empty save.
            foreach (var dashboard in applicationParameters.Dashboards)
            {
                if (dashboard.State == OperationState.Delete)
                {
                    await timeZoneSettingsDashboardDelete.Run(_db, dashboard);
                }
                if (dashboard.State == OperationState.Insert)
                {
                    await timeZoneSettingsDashboardInsert.Run(_db, dashboard);
                }
                await _db.SaveChangesAsync();
            }

            // SingleAsync throws if the application id does not exist. The dashboard changes above
            // will already have been saved by then.
            var application =
                await _db.Applications.Include(r => r.ModelRelationships)
                    .Include(r => r.ApplicationDataSources)
                    .SingleAsync(d => d.Id == applicationParameters.Application.Id);

            // A missing Settings object turns tabs off.
            application.IsTabsEnabled = applicationParameters.Settings?.isTabsEnabled ?? false;
            
            // Links are added before relationships are touched. Removals follow the additions, and
            // updates run last so that their duplicate check sees the relationships added in this
            // batch.
            await AddDataSourcesToApp(applicationParameters, application);

            AddRelationshipsToApp(applicationParameters, application);

            RemoveRelationshipsFromApp(applicationParameters, application);

            RemoveDataSourcesFromApp(applicationParameters, application);

            await UpdateRelationshipsOfApp(applicationParameters, application);

            _db.Applications.Update(application);

            // The first save commits all link and relationship changes. IncreaseGuid runs only
            // after that save and has its own save.
            await _db.SaveChangesAsync();

            ((EvvivioApplication)application).IncreaseGuid();

            await _db.SaveChangesAsync();

            // If the saves left IsInfoModelUpdated set, it is cleared and saved again, which makes
            // a third SaveChangesAsync in this call.
            if (application.IsInfoModelUpdated)
            {
                application.IsInfoModelUpdated = false;

                _db.Applications.Update(application);

                await _db.SaveChangesAsync();
            }

            return OperationResult.Success(message: "Successfully saved!");
        }

        /// <summary>
        /// Creates a copy of an application in another directory, including its dashboards and
        /// their reports, aggregates, fields and parameters. The full graph is loaded eagerly in a
        /// single query so that the nested loops below can copy it without further database access.
        /// </summary>
        public async Task<OperationResult<Models.Application>> DuplicateApplication(DuplicatingApplicationViewModel model, string userId, bool isAdmin)
        {
            var applicationResult =
                await _db.Applications
                    .Include(x => x.ApplicationDataSources)
                    .Include(x => x.ModelRelationships)
                    .Include(x => x.Dashboards)
                    .ThenInclude(w => w.Reports)
                    .ThenInclude(w => w.ReportAggregates)
                    .Include(x => x.Dashboards)
                    .ThenInclude(w => w.Reports)
                    .ThenInclude(w => w.ReportFields)
                    .Include(x => x.Dashboards)
                    .ThenInclude(w => w.DashboardParameters)
                    .ThenInclude(w => w.DashboardParameterValues)
                    .Include(x => x.Dashboards)
                    .ThenInclude(w => w.DashboardParameters)
                    .ThenInclude(w => w.DashboardParameterDates)
                    .FirstOrDefaultAsync(b => b.Id == model.OriginalApplicationId);


            if (applicationResult == null)
            {
                return OperationResult.NotFound<Models.Application>();
            }

            // The source application is checked with the resource service's default operation. The
            // target directory requires Create permission.
            if (!await _resourceService.IsResourceAccessible(userId,
                   ResourceType.Application, model.OriginalApplicationId.ToString()))
            {
                return OperationResult.AccessDenied<Models.Application>();
            }

            if (!await _resourceService.IsResourceAccessible(userId, ResourceType.Directory,
                    model.TargetDirectoryId.ToString(), ZaldeTecOperations.Create))
            {
                return OperationResult.AccessDenied<Models.Application>();
            }



            // A dedicated mapper configuration is built for every call. It maps public and
            // internal members, and it ignores the navigation collections so the loops below can
            // rebuild them explicitly.
            var mapperConfig = new MapperConfiguration(cfg =>
            {
                cfg.ShouldMapProperty = p => p.GetMethod.IsPublic || p.GetMethod.IsAssembly;
                cfg.ShouldMapField = fi => fi.IsPublic || fi.IsAssembly;
                //Главные сущьности
                cfg.CreateMap<Models.Application, Models.Application>()
                    .ForMember(dest => dest.Icon,
                        opt => opt.MapFrom(src => (byte[])src.Icon.Clone()))
                    .ForMember(dest => dest.Dashboards, opt => opt.Ignore())
                    .ForMember(dest => dest.ModelRelationships, opt => opt.Ignore())
                    .ForMember(dest => dest.ApplicationDataSources, opt => opt.Ignore());
                cfg.CreateMap<Dashboard, Dashboard>()
                    .ForMember(dest => dest.DashboardParameters, opt => opt.Ignore())
                    .ForMember(dest => dest.Reports, opt => opt.Ignore());
                cfg.CreateMap<Report, Report>()
                    .ForMember(dest => dest.ReportAggregates, opt => opt.Ignore())
                    .ForMember(dest => dest.ReportFields, opt => opt.Ignore());
                cfg.CreateMap<ModelRelationship, ModelRelationship>();
                cfg.CreateMap<ApplicationDataSource, ApplicationDataSource>();

                //Дочерние
                cfg.CreateMap<ReportAggregate, ReportAggregate>();
                // Parameter dates and values are ignored in the map and not reattached in the
                // loop, so copied parameters come without them.
                cfg.CreateMap<DashboardParameter, DashboardParameter>()
                    .ForMember(dest => dest.DashboardParameterDates, opt => opt.Ignore())
                    .ForMember(dest => dest.DashboardParameterValues, opt => opt.Ignore());
                cfg.CreateMap<DashboardParameterDate, DashboardParameterDate>();
                cfg.CreateMap<DashboardParameterValue, DashboardParameterValue>();
                cfg.CreateMap<ReportField, ReportField>();

            });

            var mapper = new Mapper(mapperConfig);
            var dashboards = new List<Dashboard>();
            // The copy is built bottom-up for each dashboard: aggregates and fields, then reports,
            // then parameters, then the dashboard, with each collection attached after mapping.
            foreach (var dashboard in applicationResult.Dashboards)
            {
                var reports = new List<Report>();
                foreach (var report in dashboard.Reports)
                {
                    var reportAggregates = new List<ReportAggregate>();
                    foreach (var aggregate in report.ReportAggregates)
                    {
                        var reportAggregate = mapper.Map<ReportAggregate>(aggregate);
                        reportAggregates.Add(reportAggregate);
                    }

                    reportAggregates = reportAggregates.ToList();
                    var fields = new List<ReportField>();
                    foreach (var field in report.ReportFields)
                    {
                        var reportField = mapper.Map<ReportField>(field);
                        fields.Add(reportField);
                    }

                    fields = fields.ToList();
                    var dashboardReport = mapper.Map<Report>(report);
                    dashboardReport.ReportAggregates = reportAggregates;
                    dashboardReport.ReportFields = fields;
                    reports.Add(dashboardReport);
                }

                reports = reports.ToList();
                var dashParameters = new List<DashboardParameter>();
                if (dashboard.DashboardParameters.Any())
                {
                    foreach (var dashboardParameter in dashboard.DashboardParameters)
                    {
                        var offset = mapper.Map<DashboardParameter>(dashboardParameter);
                        dashParameters.Add(offset);
                    }
                }

                dashParameters = dashParameters.ToList();
                var dash = mapper.Map<Dashboard>(dashboard);
                dash.DashboardParameters = dashParameters;
                dash.Reports = reports;
                dashboards.Add(dash);
            }

            var newApplication = mapper.Map<Models.Application>(applicationResult);
            newApplication.Name = model.Name;
            // Every copy gets a fresh QlikGuid. OriginalId points to the root of the copy chain:
            // the source's OriginalId if it has one, otherwise the source's own QlikGuid. A copy
            // of a copy therefore still points at the first application.
            newApplication.QlikGuid = Guid.NewGuid();
            newApplication.OriginalId = applicationResult.OriginalId ?? applicationResult.QlikGuid;
            newApplication.DirectoryId = model.TargetDirectoryId;
            newApplication.Dashboards = dashboards;

            // Adding the root application also adds the new dashboards and their children through
            // the navigation properties, and all of them are saved in one step.
            await _db.AddAsync(newApplication);
            await _db.SaveChangesAsync();

            return OperationResult.Success(newApplication);
        }

        // Дополнительные методы - 

        private async Task AddDataSourcesToApp(ApplicationRelatedDataViewModel modSources,
            Models.Application applicationResult)
        {
            // New links are checked only against links already stored for this application. Two
            // Insert entries with the same DataSourceId in one request are therefore both added.
            var addedSources =
                modSources.DataSources.Where(x => x.State == OperationState.Insert);
            var relatedDatasources = await _db.ApplicationDataSources.Where(x => x.ApplicationId == modSources.Application.Id)
                .Select(x => x.DataSourceId).ToArrayAsync();
                
            foreach (var dataSource in addedSources)
            {
                if(!relatedDatasources.Any(x => x == dataSource.DataSourceId))
                    applicationResult.ApplicationDataSources.Add(new ApplicationDataSource
                        { DataSourceId = dataSource.DataSourceId });
            }
        }

        /// <summary>
        /// New relationships carry only the two field ids. Anything RemoveDuplicateBetween leaves
        /// out in comparison with the loaded relationships is not added.
        /// </summary>
        private void AddRelationshipsToApp(ApplicationRelatedDataViewModel modSources,
            Models.Application applicationResult)
        {
            var relationships = modSources.Relationships.Where(x => x.State == OperationState.Insert)
                .Select(relationship => new ModelRelationship()
                {
                    LeftFieldId = relationship.LeftFieldId,
                    RightFieldId = relationship.RightFieldId
                })
                .ToList();

            relationships =
                ModelRelationshipsExt.RemoveDuplicateBetween(relationships, applicationResult.ModelRelationships);

            if (relationships.Any())
            {
                applicationResult.ModelRelationships.AddRange(relationships);
            }
        }

        private void RemoveRelationshipsFromApp(ApplicationRelatedDataViewModel modSources,
            Models.Application applicationResult)
        {
            // Delete entries without a ModelRelationshipId are ignored. Ids are matched only
            // against this application's loaded relationships, so ids belonging to other
            // applications have no effect.
            var deletedConnections =
                modSources.Relationships.Where(x =>
                    x.State == OperationState.Delete && x.ModelRelationshipId != null);

            var foundAppConnections = applicationResult.ModelRelationships.Where(x =>
                deletedConnections.Any(d => d.ModelRelationshipId == x.Id)).ToList();

            _db.ModelRelationships.RemoveRange(foundAppConnections);
        }

        private void RemoveDataSourcesFromApp(ApplicationRelatedDataViewModel modSources,
            Models.Application applicationResult)
        {
            var deletedSources = modSources.DataSources
                .Where(x => x.State == OperationState.Delete)
                .ToList();

            // Only the link rows between this application and the data sources are removed,
            // matched by DataSourceId. The data sources themselves stay.
            var applicationDataSources = applicationResult.ApplicationDataSources
                .Where(x => deletedSources.Any(d => d.DataSourceId == x.DataSourceId)).ToList();

            _db.ApplicationDataSources.RemoveRange(applicationDataSources);
        }

        /// <summary>
        /// Rewrites the field pair of an existing relationship when an Update entry targets its id.
        /// Only LeftFieldId and RightFieldId change; the relationship type stays as it was.
        /// </summary>
        private async Task UpdateRelationshipsOfApp(ApplicationRelatedDataViewModel modSources,
            Models.Application applicationResult)
        {
            var updatedRelationships =
                modSources.Relationships.Where(x => x.State == OperationState.Update).ToList();

            foreach (var relationship in applicationResult.ModelRelationships.ToArray())
            {
                foreach (var updatedRelationship in updatedRelationships)
                {
                    // An update is dropped if any relationship already has the requested pair. For
                    // example, with relationships 1→2 and 3→4, updating relationship 1→2 to 3→4 is
                    // skipped. Once an update is applied, a later entry asking for the same pair
                    // is skipped too.
                    if (applicationResult.ModelRelationships.Any(
                        x => x.LeftFieldId == updatedRelationship.LeftFieldId &&
                            x.RightFieldId == updatedRelationship.RightFieldId))
                    {
                        continue;
                    }

                    // Pairs are matched by ModelRelationshipId, so an update entry only ever
                    // changes the relationship with that id.
                    if (relationship.Id != updatedRelationship.ModelRelationshipId) continue;

                    relationship.LeftFieldId = updatedRelationship.LeftFieldId;
                    relationship.RightFieldId = updatedRelationship.RightFieldId;

                    _db.Update(relationship);
                }
            }
        }
    }
}
