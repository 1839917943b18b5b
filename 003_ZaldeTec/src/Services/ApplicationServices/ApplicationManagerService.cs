/*
 * Coordinates application operations for the service layer. Most public methods forward to the
 * application service, and this part adds access checks, per-user permission strings, a legacy
 * export builder and an admin paging query around those calls. Duplication goes through
 * CheckAccessToDuplicateApplicationAsync, which runs the destination, restriction, directory, data
 * set and child-resource checks in a fixed order and writes an audit entry when one of the denial
 * helpers rejects the request. Detail views join the loaded application with the permission
 * strings built by GetResourceModifierAsync. The legacy export and the admin page query read the
 * database context directly, loading dashboards, visualizations and data sets for each
 * application. On failure, results carry the inner operation's status or code forward into a new
 * result type.
 */
using AutoMapper;
using FluentValidation;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.ViewModels.Dashboard;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        /// <summary>
        /// Two fields hold an IAdminAccessRelationshipsService from separate constructor
        /// parameters. The relation-option lookups and the child-resource checks in this code go
        /// through _accessService.
        /// </summary>
        private readonly IApplicationService _applicationService;
        private readonly IAdminAccessRelationshipsService _adminAccessService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// The database context is queried directly, outside the repository, by the legacy export,
        /// the admin paging query and the duplicate-options lookups.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUsersService _usersService;
        private readonly IMapper _mapper;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        /// <summary>
        /// Resolves directories by id and checks create rights in a destination directory during
        /// duplication.
        /// </summary>
        private readonly DirectoriesService _directoriesService;
        /// <summary>
        /// Answers read-restriction checks on applications and data sets when user restrictions are
        /// copied during duplication.
        /// </summary>
        private readonly RestrictionsService _restrictionsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IFilesService _filesService;
        /// <summary>
        /// Repository used to load one source application by id and for the specification-based
        /// listing in the legacy export.
        /// </summary>
        private readonly IApplicationRepository _appRepo;
        private readonly IRelatedEntitiesService _relatedEntitiesService;
        private readonly IDataSetsService _dataSetsService;
        /// <summary>
        /// Opens named trace scopes around the permission computation.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        /// <summary>
        /// Only stores the injected dependencies. No argument is checked or used during
        /// construction.
        /// </summary>
        public ApplicationManagerService(
            ZaldeTecDatabaseContext dbContext,
            IMapper mapper,
            IApplicationService applicationService,
            IAdminAccessRelationshipsService adminAccessService,
            IAuditService auditService,
            IUsersService usersService,
            DirectoriesService directoriesService,
            RestrictionsService restrictionsService,
            IAdminAccessRelationshipsService accessService,
            IAccessCheckerFacade accessCheckerFacade,
            IFilesService filesService,
            IApplicationRepository appRepo,
            IRelatedEntitiesService relatedEntitiesService,
            IDataSetsService dataSetsService,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _db = dbContext;
            _mapper = mapper;
            _applicationService = applicationService;
            _adminAccessService = adminAccessService;
            _auditService = auditService;
            _usersService = usersService;
            _accessCheckerFacade = accessCheckerFacade;
            _filesService = filesService;
            _directoriesService = directoriesService;
            _restrictionsService = restrictionsService;
            _accessService = accessService;
            _appRepo = appRepo;
            _relatedEntitiesService = relatedEntitiesService;
            _dataSetsService = dataSetsService;
            _traceEventsLogger = traceEventsLogger;
        }

        #region CRUD
        /// <summary>
        /// Creation is delegated whole. userId and createdBy pass through unchanged.
        /// </summary>
        public async Task<IOperationResult<Application>> CreateApplicationAsync(
            ApplicationViewModel applicationModel,
            string userId,
            string createdBy)
            => await _applicationService.CreateApplicationAsync(applicationModel, userId, createdBy);


        /// <summary>
        /// Reorders the arguments and forwards to the overload that takes the application id first.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationAsync(
            string userId,
            Guid applicationId,
            ApplicationViewModel applicationViewModel)
            => await UpdateApplicationAsync(applicationId, applicationViewModel, userId);

        /// <summary>
        /// Forwards to UpdateApplicationInformationAsync with the arguments reordered, keeping
        /// metadata updates on their own path.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationMetadataAsync(
            string userId, Guid applicationId,
            ApplicationViewModel applicationViewModel) =>
            await UpdateApplicationInformationAsync(applicationId, applicationViewModel, userId);


        /// <summary>
        /// Resolves the directory before listing. A failing lookup returns with its own status,
        /// exception and message and never reaches the application service. On success, the loaded
        /// directory entity, not the raw id, is passed on together with the optional request, which
        /// may stay null.
        /// </summary>
        public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(
            string userId,
            int directoryId,
            DirectoryApplicationsRequest request = null)
        {
            var directoryResult = await _directoriesService.GetDirectoryByIdAsync(directoryId);
            return directoryResult.Status != StatusOperation.Success
                ? new OperationResult<List<ApplicationDto>>(directoryResult.Status, directoryResult.Exception, directoryResult.Message)
                : await _applicationService.GetApplicationsByDirectoryIdAsync(userId, directoryResult.Result, request);
        }


        /// <summary>
        /// Tree building is delegated, and the whole claims principal is passed along.
        /// </summary>
        public async Task<IEnumerable<Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user) =>
            await _applicationService.GetApplicationsTreeAsync(user);


        /// <summary>
        /// Loads the application and wraps it in an export view model that also carries the
        /// caller's permission strings. A failed load copies status, exception and message into the
        /// new result type.
        /// </summary>
        public async Task<IOperationResult<ApplicationInfoExportViewModel>> GetApplicationByIdAsync(
            Guid id,
            string userId,
            CancellationToken cToken = default)
        {
            var result = await _applicationService.GetApplicationByIdAsync(id, cToken);
            return result.Status == StatusOperation.Success
                ? new OperationResult<ApplicationInfoExportViewModel>(
                    await CreateApplicationInfoViewModel(userId, result.Result))
                : new OperationResult<ApplicationInfoExportViewModel>(result.Status, result.Exception, result.Message);
        }


        /// <summary>
        /// Removal is delegated. This method makes no access check of its own.
        /// </summary>
        public async Task<IOperationResult> DeleteApplicationAsync(
            Guid applicationId) =>
            await _applicationService.DeleteApplicationAsync(applicationId);

        
        /// <summary>
        /// Computes the permission strings first because the application service needs them to
        /// build the view model. The application's Directory must be loaded, since the model and
        /// mapData entries read it.
        /// </summary>
        public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModel(string userId,
            Application application)
        {

            var resourceModifier = await GetResourceModifierAsync(userId, application);
            return await _applicationService
                .CreateApplicationInfoViewModelAsync(application, resourceModifier);
        }


        /// <summary>
        /// Reuses the duplication access check with only SourceApplicationId set, so which optional
        /// checks run depends on the defaults of the other DuplicatingApplicationViewModel fields.
        /// A denial returns the check's code and message code, and nothing is saved.
        /// </summary>
        public async Task<IOperationResult> SaveApplicationRelatedDataAsync(
            ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin,
            CancellationToken cToken = default)
        {

            var checkAccessResult = await CheckAccessToDuplicateApplicationAsync(
                new DuplicatingApplicationViewModel {SourceApplicationId = applicationParameters.Id}, userId, isAdmin,
                cToken);

            return !checkAccessResult.Succeeded
                ? new OperationResult(checkAccessResult.Code, checkAccessResult.MessageCode)
                : await _applicationService.SaveApplicationRelatedDataAsync(applicationParameters);
        }

        /// <summary>
        /// Duplicates first. Then, if data sets were copied and the copy has data sources, it
        /// repairs references from the copied visualizations to the copied data sets.
        /// </summary>
        public async Task<IOperationResult<Application>> DuplicateApplicationAsync(
            DuplicatingApplicationViewModel model,
            string userId, bool isAdmin,
            CancellationToken cToken = default)
        {
            var duplicatingResult =
                await _applicationService.DuplicateApplicationAsync(model, userId, isAdmin, cToken);

            // All three conditions must hold: data sets were requested, duplication succeeded, and
            // the copy has at least one data source. Otherwise the duplication result is returned
            // as it is.
            if (model.DataSets &&
                duplicatingResult.Succeeded &&
                duplicatingResult.Data.DataSources.Any())
            {
                var findResult =
                    await _relatedEntitiesService.FindConnectionsInVisualizationsAsync(duplicatingResult.Data.Id);

                // A failed search, or one that finds no connections, leaves nothing to repair.
                if (!findResult.Succeeded || !findResult.Data.Any())
                    return duplicatingResult;

                // The repair pass runs with ReplaceUniqueData set to true.
                var options = new ImportExportDataSetsOptions {ReplaceUniqueData = true};

                // The repair call's own result is not inspected. The duplication result is
                // returned after it either way.
                await _relatedEntitiesService.FixConnectionInDataSetsAsync(duplicatingResult.Data.Id,
                    duplicatingResult.Data.DataSources, findResult.Data, options);
            }

            return duplicatingResult;
        }
        #endregion


        /// <summary>
        /// Publishing is delegated. isAdminApi defaults to false, so callers on the admin path must
        /// pass true explicitly.
        /// </summary>
        public async Task<IOperationResult<Application>> PublishApplicationAsync(string userId,
            ApplicationPublishViewModel applicationPublishInput, bool isAdminApi = false)
        {
            var resultPublish =
                await _applicationService.PublishApplicationAsync(userId, applicationPublishInput, isAdminApi);


            return resultPublish;
        }

        /// <summary>
        /// Delegates the lookup of an application's visualizations, passing the cancellation token
        /// through.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<Visualization>>> GetVisualizationsByApplicationId(
            Guid applicationId, CancellationToken cancellationToken = default) =>
            await _applicationService.GetVisualizationsByApplicationIdAsync(applicationId, cancellationToken);


        /// <summary>
        /// Forwards both id lists and the overrideApplication flag unchanged.
        /// </summary>
        public async Task<IOperationResult<List<Application>>> PublishApplicationsAsync(string userId,
            List<Guid> applicationIds, List<int> dirrectoryIds, bool overrideApplication, bool isAdminApi = false) =>
            await _applicationService
                .PublishApplicationsAsync(userId, applicationIds, dirrectoryIds, overrideApplication, isAdminApi);


        /// <summary>
        /// Delegates building the admin view of an application's related entities.
        /// </summary>
        public async Task<IOperationResult<AdminApplicationRelatedDto>> GetAdminApplicationRelatedModelAsync(
            Guid applicationId)
            => await _applicationService.GetAdminApplicationRelatedModelAsync(applicationId);


        /// <summary>
        /// Bulk removal is delegated. No access check is made in this method.
        /// </summary>
        public async Task<IOperationResult> BulkDeleteApplicationsAsync(List<Guid> applicationIds) =>
            await _applicationService.BulkDeleteApplicationsAsync(applicationIds);


        /// <summary>
        /// Delegates to MoveApplicationsByIdAsync with the destination directory id.
        /// </summary>
        public async Task<IOperationResult> BulkMoveApplicationsAsync(IEnumerable<Guid> applicationIds, int destDirectoryId) =>
            await MoveApplicationsByIdAsync(applicationIds, destDirectoryId);


        /// <summary>
        /// Bulk duplication is delegated with the target user ids and the admin flag.
        /// </summary>
        public async Task<IOperationResult> BulkDuplicateApplicationsAsync(List<Guid> applicationIds,
            List<string> userIds, bool isAdminApi) =>
            await _applicationService.BulkDuplicateApplicationsAsync(applicationIds, userIds, isAdminApi);

        /// <summary>
        /// Reorders the optional arguments so the token comes before the environment, then forwards
        /// to that overload. environmentDto may stay null.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>>> GetApplicationsExportDataAsync(
            ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto = null,
            CancellationToken cToken = default) =>
            await GetApplicationsExportDataAsync(dto, cToken, environmentDto);

        /// <summary>
        /// Builds an in-memory export of the selected applications. It gathers metadata, security
        /// rules, key values, model files, dashboards with their visualizations, loose
        /// visualizations and, on request, one export page of each data set, plus the distinct ids
        /// of data source results.
        /// </summary>
        [Obsolete(
            "Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
        public async Task<IOperationResult<(ApplicationsExportViewModel data, List<string> dataSourceIds)>>
            GetApplicationsExportDataOldAsync(
                string userId,
                IEnumerable<Guid> applicationIds,
                bool needDataSourceExport,
                bool needSecurityRulesExport,
                bool isAdminApi,
                AdminPageType pageType,
                AllowOperationType operationType)
        {
            var viewModel = new ApplicationsExportViewModel();
            // A set, so that data source result ids shared by several data sets or applications
            // are reported only once.
            var dataSourceIds = new HashSet<string>();

            // Ids outside applicationIds are ignored. Unless isAdminApi is true, an application is
            // listed only if some restriction on its directory has a role whose ActorId equals
            // userId with HasAccess set. An unknown id, or missing access, drops the application
            // silently instead of failing the export.
            var apps = await _appRepo.ListAsync(BaseSpecification<Application>.CreateForListing(b =>
                b.AddInclude(q => q.Directory)
                    .AddInclude(q => q.DataSets)).ApplyWhere(x =>
                applicationIds.Contains(x.Id) &&
                (isAdminApi ||
                 x.Directory.DirectoryRestrictions.Any(y => y.Roles.Any(a => a.ActorId == userId && a.HasAccess)))));

            foreach (var app in apps)
            {
                // Security directory rules are collected from the parent directory. An application
                // in a root directory keeps an empty SecurityDirectoryExportViewModel.
                var secDirParentId = app.Directory.ParentDirectoryId;
                var securityDirectory = new SecurityDirectoryExportViewModel();

                if (secDirParentId != null)
                {
                    securityDirectory = await SecurityRulesManipulationHelper.GetSecurityRulesDirectoriesAsync(_db,
                        secDirParentId.Value, isAdminApi);
                }

                // The export lists start empty and are filled below. SecurityRulesExport stays
                // null when security rules are not requested. Model fields are read with
                // null-conditional access, so an application without a model exports null names
                // and ids.
                var viewModelApp = new ApplicationExportViewModel
                {
                    Name = app.Name,
                    Description = app.Description,
                    Rank = app.Rank,
                    Photo = app.Photo,
                    AllowedOperationsDescription = app.AllowedOperationsDescription,
                    UseInResourceExplorer = app.UseInResourceExplorer,
                    UseInMenu = app.UseInMenu,
                    AllowEditing = app.AllowEditing,
                    DataSourceExport = new List<DataSourceExportViewModel>(),
                    VisualizationExport = new List<VisualizationExportViewModel>(),
                    DashboardExport = new List<DashboardExportViewModel>(),
                    SecurityRulesExport = needSecurityRulesExport
                        ? await SecurityRulesManipulationHelper.GetSecurityRulesAppAsync(_db, app.Id, isAdminApi)
                        : null,
                    SecurityDirectoryExport = securityDirectory,
                    KeyValuesExport =
                        await KeyValueManipulationHelper.GetKeyValuesAsync(_db, ancestorId: app.Id, isAdminApi),
                    ModelExport = new ModelExportViewModel
                    {
                        PhotoData = _filesService.GetPhoto_Data64(
                            app.Model?.Image_uuid,
                            FileConstants.ModelSizeByDefault,
                            FileConstants.ModelPhotoFormatByDefault).ResultObject,
                        Description = app.Model?.Description,
                        Name = app.Model?.Name,
                        JsonSheetId = app.Model?.JsonSheet_uuid,
                        HtmlSheetId = app.Model?.HtmlSheet_uuid,
                        PathFile = _filesService.CopyFileToZipByGuid(
                            app.Model?.JavascriptFile_uuid,
                            FileConstants.ModelFolder, FileConstants.ZipModelFolder,
                            JsConstants.ModuleScriptFileExtension).ResultObject
                    },
                    RolesExport = GetRoles(app.Directory.DirectoryRestrictions.Select(r => (r.Name, r.Roles
                        .Where(ar =>
                            operationType == AllowOperationType.None || ar.OperationType == operationType)
                        .Select(ar => new RoleModelExportDto(ar.ActorId, ar.HasAccess, ar.OperationType)))))
                };

                // Dashboards are read untracked together with their visualizations, so the later
                // queries can match visualization ids against them.
                var dashboards = await _db.Set<Dashboard>()
                    .Where(x => x.ApplicationId == app.Id)
                    .Include(a => a.Visualizations)
                    .AsNoTracking()
                    .ToListAsync();

                foreach (var db in dashboards)
                {

                    // The dashboard icon is fetched as base64 data at the default dashboard size,
                    // using only the dashboard's DataConfiguration and IconUuid.
                    var baseViewModelDashboard = new BaseDashboardViewModel
                    {
                        Content = db.Content,
                        Description = db.Description,
                        LogoBase64Data = await _filesService.GetDashIconAsync(new DashboardViewModel
                        {
                            DataConfiguration = db.DataConfiguration,
                            IconUuid = db.IconUuid
                        }, FileConstants.DashboardSizeByDefault),
                        Name = db.Name,
                        PresentationConfiguration = db.PresentationConfiguration,
                        Rank = db.Rank
                    };

                    // Keeps this application's visualizations that are linked to the current
                    // dashboard. Hidden ones are included, because no IsHidden filter applies
                    // here.
                    var visualizations = await _db.Set<Visualization>()
                        .Where(x => x.ApplicationId == app.Id && db.Visualizations.Any(v => v.Id == x.Id))
                        .Include(a => a.SeriesVisualizations)
                        .AsNoTracking()
                        .ToListAsync();

                    var dashboard = new DashboardExportViewModel {Dashboard = baseViewModelDashboard};
                    // Only display and content fields are copied. Ids and the loaded series
                    // visualizations are not part of the exported model.
                    var listVisualization = visualizations.Select(viz => new VisualizationExportViewModel
                    {
                        Name = viz.Name,
                        Description = viz.Description,
                        Rank = viz.Rank,
                        HtmlContent = viz.HtmlContent,
                        IconUuid = viz.IconUuid,
                        IsHidden = viz.IsHidden,
                        JsonContent = viz.JsonContent,
                        PreviewContent = viz.PreviewContent,
                        TypeId = viz.TypeId,
                        PostProcessorScript = viz.PostProcessorScript
                    }).ToList();

                    dashboard.VisualizationExports.AddRange(listVisualization);
                    viewModelApp.DashboardExport.Add(dashboard);
                }

                // Loose visualizations must be visible, have no DashboardId and not be linked to
                // any dashboard loaded above. A visualization already exported under a dashboard
                // is therefore not exported a second time.
                var visualizationsWithoutDashboards = await _db.Set<Visualization>()
                    .Where(x => x.ApplicationId == app.Id && !x.IsHidden)
                    .Where(x => x.DashboardId == null)
                    .Where(x => dashboards.All(d => d.Visualizations.All(v => v.Id != x.Id)))
                    .Include(a => a.SeriesVisualizations)
                    .AsNoTracking()
                    .ToListAsync();

                // Replaces the empty list created in the initializer.
                viewModelApp.VisualizationExport = visualizationsWithoutDashboards.Select(viz =>
                    new VisualizationExportViewModel
                    {
                        Name = viz.Name,
                        Description = viz.Description,
                        Rank = viz.Rank,
                        HtmlContent = viz.HtmlContent,
                        IconUuid = viz.IconUuid,
                        IsHidden = viz.IsHidden,
                        JsonContent = viz.JsonContent,
                        PreviewContent = viz.PreviewContent,
                        TypeId = viz.TypeId,
                        PostProcessorScript = viz.PostProcessorScript
                    }).ToList();

                // Data set pages are exported only on request. The DataSets navigation was
                // included by the listing query.
                if (needDataSourceExport)
                {
                    foreach (var ds in app.DataSets)
                    {
                        // Builds an export query for the data set. No cancellation token reaches
                        // this call, because the method has none.
                        var query = await _dataSetsService.SetupQueryWithPagination(PaginationSetupFormMessages
                            .DataSetFormMessages, PaginationSetupTypes.Export, ds.Id, cToken: default);


                        // A failed setup aborts the whole export at once. The result carries
                        // PageConstants.App.Previous, the application id and the setup's message
                        // code joined by slashes, and everything built for earlier applications is
                        // dropped.
                        if (!query.Succeeded)
                            return new OperationResult<(ApplicationsExportViewModel data, List<string> dataSourceIds)>(
                                $"{PageConstants.App.Previous}/{app.Id}/{query.MessageCode}");

                        var queryValue = query.Data.query;

                        // The tables manager must be initialised here, before the validity check
                        // and the detail-table setup below use it.
                        await queryValue.InitTablesManagerAsync();

                        // An invalid data set query aborts the whole export the same way, with the
                        // invalid-query message code.
                        if (!await queryValue.TablesManager.IsValidDataSetQueryAsync())
                            return new OperationResult<(ApplicationsExportViewModel data, List<string> dataSourceIds)>(
                                $"{PageConstants.App.Previous}/{app.Id}/{MessageCodeConstants.AppDataSetQueryInvalid}");

                        // Detail tables are prepared with sortings derived from the data set's
                        // joins.
                        await queryValue.TablesManager.InitDetailTablesAsync(tablesSorting: DataSetsHelperService
                            .AddTableSortings(ds.DataSetJoins.ToList()));

                        // Pages are ten rows wide and the offset is (param - 1) * 10. A param of 3
                        // skips 20 rows, and a param of 1 starts at row 0.
                        queryValue.WithPagination((query.Data.param - 1) * 10, null, null);

                        // Tags the query with the data set id for logging.
                        queryValue.WithDataSetCacheIdForLogging(ds.Id);

                        var pagedList = await queryValue.ExecuteAsync();

                        // DataRows uses the same offset as the query. TotalDataCount is the count
                        // the paged list reports as taken.
                        var model = new DataSetViewModel
                        {
                            DataSetId = ds.Id,
                            TotalDataCount = pagedList.TakenCount,
                            DataRows = pagedList.GetPage((query.Data.param - 1) * 10),
                            ExecutedQuery = pagedList.ExecutedQuery,
                        };

                        // The exported page reuses the view model's columns and row collection.
                        var dataSourceExport = new DataSourceExportViewModel
                            {Columns = model.Columns, Rows = model.DataRows};
                        // Invalid row contents from the view model are appended to the exported
                        // rows' InvalidRows list.
                        dataSourceExport.Rows.InvalidRows.AddRange(model.InvalidRowContents);

                        viewModelApp.DataSourceExport.Add(dataSourceExport);

                        // The data set itself is described through the key-value helper.
                        var dataSetResult = KeyValueManipulationHelper.GetDataSource(ds);

                        // Related data sources are looked up per data set id.
                        var relatedDataSources = await _relatedEntitiesService.FindRelatedDataSourcesAsync(ds.Id);

                        // Results are grouped by source id. A failed lookup yields an empty group
                        // list instead of failing the export.
                        var groupedByIdRelatedDatasources = relatedDataSources.Succeeded
                            ? relatedDataSources.Data.GroupBy(g => g.Source.Id)
                            : new List<IGrouping<int, DataSourceRelatedEntity>>();

                        var dataSetResultList = new List<DataSourceResultViewModel>();

                        foreach (var dataSourceResultViewModel in groupedByIdRelatedDatasources)
                        {
                            // Each group becomes one entry. Its source comes from the group's
                            // first element, its searchable objects are all items in the group,
                            // and SearchElements starts empty.
                            var dataSourceViewModel = new DataSourceResultViewModel
                            {
                                SourceDataset = KeyValueManipulationHelper.GetDataSource(dataSourceResultViewModel.First()
                                    .Source),
                                SearchableObjects = dataSourceResultViewModel
                                    .Select(x => x.ConvertToDatasourceExportModel()).ToList(),
                                SearchElements = new List<GetDataSourcesTreeDto>()
                            };

                            dataSetResultList.Add(dataSourceViewModel);
                        }

                        var dataSetExportDto = new DataSourceResultExportViewModel
                            {Dataset = dataSetResult, AmountsRelatedEntity = dataSetResultList};

                        viewModelApp.DataSourceResults.Add(dataSetExportDto);

                        // Adds this data set's result ids as strings. The set discards any
                        // duplicates.
                        dataSourceIds.UnionWith(ds.DataSourceResults.Select(x => x.Id.ToString()));
                    }
                }

                viewModel.Applications.Add(viewModelApp);
            }

            // Status is Ok when the listing matched at least one application and NoContent
            // otherwise. The tuple is returned in both cases.
            return new OperationResult<(ApplicationsExportViewModel data, List<string> dataSourceIds)>(
                (viewModel, dataSourceIds.ToList()), apps.Count != 0 ? NotificationCode.Ok : NotificationCode.NoContent);
        }
        
        /// <summary>
        /// Builds one page of the admin applications table in this order: choose the sort key, pick
        /// the base query, normalise and apply the optional filters, count, sort, page, and then
        /// map each row to a DTO.
        /// </summary>
        public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedApplicationsAsync(
            ApplicationPageRequest request, CancellationToken cancellationToken = default)
        {
            var result = new PagedList<AdminPageApplicationDto>();

            IQueryable<Application> queryable = _db.Applications;

            // SortBy picks the ordering key from name, description, icon and hidden flag. The
            // switch expression has no fallback arm, so any other value throws
            // SwitchExpressionException before the database is queried.
            Expression<Func<Application, object>> expression = request.SortBy switch
            {
                Core.Constants.Tables.AppFields.Name => x => x.Name,
                Core.Constants.Tables.AppFields.Description => x => x.Description,
                Core.Constants.Tables.AppFields.Icon => x => x.IconUuid,
                Core.Constants.Tables.AppFields.IsHidden => x => x.IsHidden
            };

            // Only ResourceType All replaces the base query with the eager-loading, untracked
            // version. Any other type keeps the plain Applications set.
            switch (request.ResourceType)
            {
                case AppPageResourceTypes.All:
                    // All three IconState cases build the same query, so icon presence does not
                    // narrow the rows here. An IconState outside these cases keeps the plain set.
                    switch (request.IconState)
                    {
                        case AppPageIconState.All:
                            queryable = _db.Applications
                                    .Include(a => a.Dashboards)
                                    .ThenInclude(a => a.Visualizations)
                                    .Include(a => a.Visualizations)
                                    .ThenInclude(a => a.Dashboard)
                                    .AsNoTracking()
                                    .AsQueryable();
                            break;
                        case AppPageIconState.WithIcon:
                            queryable = _db.Applications
                                    .Include(a => a.Dashboards)
                                    .ThenInclude(a => a.Visualizations)
                                    .Include(a => a.Visualizations)
                                    .ThenInclude(a => a.Dashboard)
                                    .AsNoTracking()
                                    .AsQueryable();
                            break;
                        case AppPageIconState.WithoutIcon:
                            queryable = _db.Applications
                                    .Include(a => a.Dashboards)
                                    .ThenInclude(a => a.Visualizations)
                                    .Include(a => a.Visualizations)
                                    .ThenInclude(a => a.Dashboard)
                                    .AsNoTracking()
                                    .AsQueryable();
                            break;
                    }
                    break;
            }


            // Search texts are lower-cased, trimmed, and have spaces replaced by %20. The column
            // side of each comparison is transformed the same way, so the input " My App" becomes
            // my%20app and matches a name of My App.
            request.Filter.Query = request.Filter.Query?.ToLower().Trim().Replace(" ", "%20");
            request.Filter.QueryOwner = request.Filter.QueryOwner?.ToLower().Trim().Replace(" ", "%20");
            request.Filter.QueryId = request.Filter.QueryId?.ToLower().Trim().Replace(" ", "%20");


            // Each WhereIf adds its condition only when that filter value is present. IconUuid and
            // OwnerDisplayId are compared without normalisation. The dashboard and visualization
            // filters need an exact id string among the application's children. Updated-date
            // bounds fall back to Created for applications that were never updated.
            queryable = queryable
                .WhereIf(
                    !string.IsNullOrWhiteSpace(request.Filter.Query),
                    x =>
                        x.Name.ToLower().Trim().Replace(" ", "%20").Contains(request.Filter.Query) ||
                        x.Description.ToLower().Trim().Replace(" ", "%20").Contains(request.Filter.Query) ||
                        x.IconUuid.Contains(request.Filter.Query) ||
                        x.AllowedOperationsDescription.ToLower().Trim().Replace(" ", "%20")
                            .Contains(request.Filter.Query))
                .WhereIf(request.Filter.IsHidden is not null, x => x.IsHidden == request.Filter.IsHidden)
                .WhereIf(
                    !string.IsNullOrWhiteSpace(request.Filter.QueryOwner),
                    x =>
                        x.Directory.OwnerUserName.ToLower().Trim().Replace(" ", "%20").Contains(request.Filter
                            .QueryOwner))
                .WhereIf(
                    !string.IsNullOrWhiteSpace(request.Filter.QueryDisplayId),
                    x => x.Directory.OwnerDisplayId.Contains(request.Filter.QueryDisplayId))
                .WhereIf(
                    !string.IsNullOrWhiteSpace(request.Filter.QueryDashboard),
                    x => _db.Dashboards
                        .Where(bm => bm.ApplicationId == x.Id)
                        .Select(bm => bm.Id.ToString()).ToList().Contains(request.Filter.QueryDashboard))
                .WhereIf(
                    !string.IsNullOrWhiteSpace(request.Filter.QueryVisualization),
                    x => _db.Visualization
                        .Where(bm => bm.ApplicationId == x.Id)
                        .Select(bm => bm.Id.ToString()).ToList().Contains(request.Filter.QueryVisualization))
                .WhereIf(
                    request.Filter.FromCreatedDate is not null,
                    x => x.Created >= request.Filter.FromCreatedDate)
                .WhereIf(
                    request.Filter.ToCreatedDate is not null,
                    x => x.Created <= request.Filter.ToCreatedDate)
                .WhereIf(
                    request.Filter.FromUpdatedDate is not null,
                    x => (x.Updated == null && x.Created >= request.Filter.FromUpdatedDate)
                         || (x.Updated != null && x.Updated >= request.Filter.FromUpdatedDate))
                .WhereIf(
                    request.Filter.ToUpdatedDate is not null,
                    x => (x.Updated == null && x.Created <= request.Filter.ToUpdatedDate)
                         || (x.Updated != null && x.Updated <= request.Filter.ToUpdatedDate))
                .WhereIf(request.Filter.MinRank is not null, x => x.Rank >= request.Filter.MinRank)
                .WhereIf(request.Filter.MaxRank is not null, x => x.Rank <= request.Filter.MaxRank);


            // Counted after filtering but before paging, so TotalCount covers every matching row.
            var totalCount = await queryable.CountAsync(cancellationToken);

            // Ascending sorts by the chosen key. Any other SortOrder sorts descending.
            queryable = request.SortOrder == SortOrder.Ascending
                ? queryable.OrderBy(expression)
                : queryable.OrderByDescending(expression);

            // PageNumber is 1-based: with 20 items per page, page 3 skips 40 rows and takes 20.
            // The includes are repeated here so directory, files and children load whatever
            // ResourceType selected.
            var pageItems = await queryable
                .Skip((request.PageNumber - 1) * request.ItemsCount)
                .Take(request.ItemsCount)
                .Include(a => a.Directory)
                .Include(a => a.RelatedFiles)
                .ThenInclude(rf => rf.Recipient)
                .Include(a => a.Dashboards)
                .Include(a => a.Visualizations)
                .ThenInclude(v => v.Dashboard)
                .ToListAsync(cancellationToken);

            // Before mapping, each related file's recipient loses its application resources that
            // point to this application, and its Json is cleared. This keeps them out of the page
            // DTOs and changes only the loaded objects.
            foreach (var r in pageItems)
            {
                foreach (var rf in r.RelatedFiles)
                {
                    rf.Recipient.ApplicationResources.RemoveAll(ar => ar.ApplicationId == r.Id);
                    rf.Recipient.Json = null;
                }
            }
            // The filter's RootId is passed into each DTO mapping.
            result.AddRange(pageItems.Select(a => a.ToPageDto(request.Filter.RootId)));
            // Count holds the requested page number. TakenCount is the page size whenever that
            // number is positive, not the number of rows actually returned.
            result.Count = request.PageNumber;
            result.TotalCount = totalCount;
            result.TakenCount = result.Count > 0 ? request.ItemsCount : 0;

            return new OperationResult<PagedList<AdminPageApplicationDto>>(result);
        }


        /// <summary>
        /// Builds the per-user permission strings for an application. Self lists the operations
        /// allowed on the application itself. For model, read access gives CRU in a directory the
        /// user may treat as personal, RU with update access, and R otherwise. mapData is RU only
        /// for an unlocked personal directory owned by the user. Without access, an entry holds an
        /// empty string.
        /// </summary>
        private async Task<ResourceModifierViewModel> GetResourceModifierAsync(string userId, Application application,
            CancellationToken cToken = default)
        {
            // The awaits run one after another as the initializer is evaluated. Theme and
            // visualization creation are checked against new empty objects, so those two entries
            // do not depend on this application.
            var resourceModifiers = new ResourceModifierViewModel
            {
                Self = await _accessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(application.Id,
                    cToken: cToken),
                Children = new Dictionary<string, string>
                {
                    {
                        "dashboard",
                        await _accessCheckerFacade.CheckCreateAsync<Dashboard, int>(new Dashboard {ApplicationId = application.Id},
                            cToken) ? "C" : string.Empty
                    },
                    {
                        "model",
                        await _accessCheckerFacade.CheckAsync<ModelApplication, int>(application.Id,
                            AllowOperationType.Read, cToken)
                            ? application.Directory.IsAccessibleAsPersonal(userId)
                                ? "CRU"
                                : await _accessCheckerFacade.CheckAsync<ModelApplication, int>(
                                    application.Id,
                                    AllowOperationType.Update, cToken)
                                    ? "RU"
                                    : "R"
                            : string.Empty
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
                        await _accessCheckerFacade.CheckCreateAsync<Theme, int>(new Theme(), cToken)
                            ? "C"
                            : string.Empty
                    },
                    {
                        "visualization",
                        await _accessCheckerFacade.CheckCreateAsync<Visualization, int>(new Visualization(), cToken)
                            ? "C"
                            : string.Empty
                    }
                }
            };

            return resourceModifiers;
        }

        /// <summary>
        /// Gives the same result as GetResourceModifierAsync, recorded inside a trace scope that
        /// the using declaration closes once the awaited call returns.
        /// </summary>
        private async Task<ResourceModifierViewModel> GetResourceModifierWithTracingAsync(string userId, Application application, CancellationToken cToken = default)
        {
            using var _ = _traceEventsLogger.DeriveTraceEventsLogScope("Get application resource modifiers");
            return await GetResourceModifierAsync(userId, application, cToken);
        }

        /// <summary>
        /// Import is delegated with every flag, the file path and the token unchanged.
        /// </summary>
        public async Task<IOperationResult> ImportApplicationsAsync(
            List<AppImportInfo> applications,
            ApplicationsExportViewModel applicationsExportView,
            bool needDataSourceExport, bool exportSecurityRules,
            string filePath,
            AdminPageType pageType,
            AllowOperationType operationType,
            CancellationToken cToken)
        {
            var result =
                await _applicationService.ImportApplicationsAsync(applications, applicationsExportView,
                    needDataSourceExport,
                    exportSecurityRules,
                    filePath, pageType, operationType, cToken);

            return result;
        }

        /// <summary>
        /// Runs the duplication access check in admin mode before the admin duplication. A denial
        /// returns its code and message code, and nothing is copied.
        /// </summary>
        public async Task<IOperationResult<Application>> AdminPageDuplicateApplicationAsync(
            AdminDuplicatingApplicationViewModel model, string adminUserId,
            CancellationToken cToken = default)
        {
            var checkAccessResult = await CheckAccessToDuplicateApplicationAsync(model, adminUserId, true, cToken);
            return !checkAccessResult.Succeeded
                ? new OperationResult<Application>(checkAccessResult.Code, checkAccessResult.MessageCode)
                : await _applicationService.AdminPageDuplicateApplicationAsync(model, adminUserId, cToken);
        }

        /// <summary>
        /// Security-rule options come from the relation lookup in admin mode, using the
        /// without-children query name. HasDashboards and HasVisualizations report whether the
        /// source application has any children of each kind.
        /// </summary>
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetAdminPageDuplicateApplicationsOptionsAsync(
            AdminDuplicatingApplicationViewModel model, string adminUserId,
            CancellationToken cToken = default)
        {
            var result = await _accessService.GetApplicationRelationOptionsAsync(model.SourceApplicationId,
                char.MaxValue, adminUserId, true, QueryConstants.ApplicationWithoutChildrenQueryName, cToken);

            // A failed lookup stops here, before the dashboard and visualization queries run.
            if (!result.Succeeded)
                return new OperationResult<DuplicateApplicationOptionsDTO>(result.Code, result.MessageCode);

            return new OperationResult<DuplicateApplicationOptionsDTO>(new DuplicateApplicationOptionsDTO
            {
                UsersSecurityRules = result.Data,
                HasDashboards = await _db.Dashboards.AnyAsync(d => d.ApplicationId == model.SourceApplicationId,
                    cToken),
                HasVisualizations =
                    await _db.Visualization.AnyAsync(d => d.ApplicationId == model.SourceApplicationId, cToken)
            });
        }

        /// <summary>
        /// Same as the admin variant, except that the caller's isAdmin flag is used and the
        /// relation lookup runs with the full application query name.
        /// </summary>
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetDuplicateApplicationOptionsAsync(
            DuplicatingApplicationViewModel model,
            string userId, bool isAdmin, CancellationToken cToken = default)
        {
            var result = await _accessService.GetApplicationRelationOptionsAsync(model.SourceApplicationId,
                char.MaxValue, userId, isAdmin, QueryConstants.ApplicationQueryName, cToken);

            if (!result.Succeeded)
                return new OperationResult<DuplicateApplicationOptionsDTO>(result.Code, result.MessageCode);

            return new OperationResult<DuplicateApplicationOptionsDTO>(new DuplicateApplicationOptionsDTO
            {
                UsersSecurityRules = result.Data,
                HasDashboards = await _db.Dashboards.AnyAsync(d => d.ApplicationId == model.SourceApplicationId,
                    cToken),
                HasVisualizations =
                    await _db.Visualization.AnyAsync(d => d.ApplicationId == model.SourceApplicationId, cToken)
            });
        }

        /// <summary>
        /// Checks the permissions needed to duplicate an application and returns the loaded source
        /// application on success. Directory, restriction and directory-rights denials write an
        /// audit entry first. Data set and child-resource failures pass their own codes through.
        /// </summary>
        public async Task<IOperationResult<Application>> CheckAccessToDuplicateApplicationAsync(
            DuplicatingApplicationViewModel model, string userId, bool isAdmin,
            CancellationToken cToken = default)
        {
            // The source application is loaded first so it can be attached to any audit entry. It
            // is loaded even when a later check fails.
            var application = await _appRepo.GetByIdAsync(model.SourceApplicationId, cToken);

            // Object name recorded as the audit characteristic, built from the source application
            // id.
            var objectName = $@"\application\{model.SourceApplicationId}";

            // The user must be able to create in the destination directory before anything about
            // the source is checked.
            var directoryResult =
                await _directoriesService.CheckIfUserHasRightsForCreateInDirectoryAsync(model.DestDirectoryId, userId,
                    isAdmin);

            if (!directoryResult.Succeeded)
                return await GetAccessDeniedOperationResultWithAuditAsync(objectName, application);

            // When RemoteSourceAppId is set, every source-side check below is skipped. The
            // application is returned after the destination check alone.
            if (model.RemoteSourceAppId != Guid.Empty)
                return new OperationResult<Application>(application);

            // Copying user restrictions requires read access to the source application under those
            // restrictions. A failed check and a false answer are treated alike.
            if (model.UsersRestrictions)
            {
                var hasRestrictionResult = await _restrictionsService.HasAccessAsync<Application, int>(
                    model.SourceApplicationId, userId, isAdmin, AllowOperationType.Read, cToken);

                if (!hasRestrictionResult.Succeeded || !hasRestrictionResult.Data)
                    return await GetAccessDeniedOperationResultWithAuditAsync(objectName, application);
            }

            // With MetadataAndPermissionsExecuteAlways, the user also needs rights on the source
            // application's directory.
            if (model.MetadataAndPermissionsExecuteAlways &&
                !await _usersService.CheckIfUserHasRightsForApplicationDirectoryAsync(model.SourceApplicationId, userId,
                    isAdmin))
                return await GetAccessDeniedOperationResultWithAuditAsync(objectName, application);


            // Data set checks run only when data sets are copied. Any audit on denial happens
            // inside that check.
            if (model.DataSets)
            {
                var datasetResult = await CheckAccessToDuplicateDatasetAsync(model, application, cToken);
                if (!datasetResult.Succeeded)
                    return new OperationResult<Application>(datasetResult.Code, datasetResult.MessageCode);
            }

            // Child resources gathered here are passed to the final app-scope check. The list
            // stays empty when visualizations and dashboards are not copied.
            var childResources = new List<IResource<int>>();

            if (model.VisualizationsAndDashboards)
            {
                var childResourceResult = await _accessService.CheckAccessToChildResourcesIdAsync(
                    model.SourceApplicationId, userId, isAdmin, cToken);


                if (!childResourceResult.Succeeded)
                    return new OperationResult<Application>(childResourceResult.Code, childResourceResult.MessageCode);

                childResources.AddRange(childResourceResult.Data);
            }

            // No app-scope check runs when the link ids are null, empty, or contain the character
            // '1'. Otherwise the application-scope restriction check decides, using the collected
            // child resources.
            return model.UsersSecurityRulesLinkObjectsIds is null ||
                   model.UsersSecurityRulesLinkObjectsIds.Length == 0 ||
                   model.UsersSecurityRulesLinkObjectsIds.Contains('1')
                ? new OperationResult<Application>(application)
                : await _accessService.CheckAccessIfExistsAppScopeRestrictionAsync(application,
                    model.UsersSecurityRulesLinkObjectsIds, childResources);
        }

        /// <summary>
        /// Checks each data set the duplication would copy: create rights in the data set's
        /// directory and, when user restrictions are copied, read access to the data set. The first
        /// denial ends the loop.
        /// </summary>
        private async Task<IOperationResult> CheckAccessToDuplicateDatasetAsync(DuplicatingApplicationViewModel model,
            Application sourceApplication, CancellationToken cToken)
        {
            // Paths come from the application service, given the source id and the whole model.
            var dataSets = await _applicationService.GetDataSetRelatedPathsAsync(model.SourceApplicationId, model);
            if (!dataSets.Succeeded)
                return new OperationResult<Application>(dataSets.Code, dataSets.MessageCode);

            foreach (var dataSet in dataSets.Data)
            {
                // A data set with no DirectoryId is checked against directory id 0. This check
                // uses model.UserId and model.IsAdmin, not values from the caller's parameters.
                var dsDirectoryResult = await _directoriesService.CheckIfUserHasRightsForCreateInDirectoryAsync(
                    dataSet.DirectoryId ?? 0, model.UserId, model.IsAdmin);

                // The audit object name joins a dataset prefix, the data set's string form and its
                // directory id.
                if (!dsDirectoryResult.Succeeded)
                    return await GetAccessDeniedOperationResultWithAuditAsync(
                        $@"\dataset\{dataSet.ToString()}{dataSet.DirectoryId}", sourceApplication);

                if (model.UsersRestrictions)
                {
                    var hasRestrictionResult = await _restrictionsService.HasAccessAsync<DataSet, int>(
                        dataSet.ResourceId,
                        model.UserId, model.IsAdmin, AllowOperationType.Read, cToken);
                    if (!hasRestrictionResult.Succeeded || !hasRestrictionResult.Data)
                        return await GetAccessDeniedOperationResultWithAuditAsync(
                            $@"\dataset\{dataSet.ToString()}{dataSet.DirectoryId}", sourceApplication);
                }
            }

            // Reached only when every data set has passed. The result carries no data.
            return new OperationResult<Application>();
        }

        /// <summary>
        /// Audits a read on the application under the given object name, then returns AccessDenied
        /// with the matching message code.
        /// </summary>
        private async Task<IOperationResult<Application>> GetAccessDeniedOperationResultWithAuditAsync(
            string objectName, Application app)
        {
            await _auditService.SaveAuditAsync(app, AllowOperationType.Read, EnvironmentConstants.ObjectTypeApplication,
                characteristic: objectName);

            return new OperationResult<Application>(ErrorCode.AccessDenied, MessageCodeConstants.AccessDenied);
        }

        /// <summary>
        /// This overload audits each resource separately, then adds one entry for the object name
        /// built from a neutral operation result, and returns AccessDenied.
        /// </summary>
        private async Task<IOperationResult<Application>> GetAccessDeniedOperationResultWithAuditAsync(
            string objectName, IEnumerable<IResource<int>> objectsToAudit)
        {
            foreach (var o in objectsToAudit)
            {
                await _auditService.SaveAuditAsync(o, AllowOperationType.Read,
                    EnvironmentConstants.ObjectTypeApplication);
            }

            await _auditService.SaveAuditAsync(new OperationResult(ErrorCode.None, MessageCodeConstants.None),
                AllowOperationType.Read, EnvironmentConstants.ObjectTypeApplication, characteristic: objectName);

            return new OperationResult<Application>(ErrorCode.AccessDenied, MessageCodeConstants.AccessDenied);
        }


        /// <summary>
        /// Preview is delegated, with the preview string and the parsed export model passed through
        /// unchanged.
        /// </summary>
        public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
            string importPreviewModel,
            ApplicationsExportViewModel formFile, CancellationToken cToken)
        {
            var importPreview = await _applicationService.ImportPreviewAsync(importPreviewModel, formFile, cToken);

            return importPreview;
        }

        /// <summary>
        /// Single-application import is delegated along with its cancellation token.
        /// </summary>
        public async Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
            CancellationToken cToken)
        {
            var result = await _applicationService.ImportApplicationAsync(importModel, cToken);
            return result;
        }
    }
}
