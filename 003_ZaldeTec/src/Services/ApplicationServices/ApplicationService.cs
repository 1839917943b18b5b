/*
 * ApplicationService implements the application service mostly by forwarding calls to specialised
 * collaborators for creating, reading, updating, deleting, duplicating, moving, importing and
 * exporting applications. It holds its own logic for three jobs: listing the current user's
 * visualizations of an application, replacing an application's data-source and data-set links, and
 * building a directory tree of readable applications. The link update uses a publisher created per
 * call and the shared database context. Subscribers are notified at the Started and Fixed stages
 * while removals and additions are only staged, then one SaveChangesAsync commits everything, and
 * Completed notifications and the success audit follow. Access filtering for the tree comes from
 * the access checker facade, applied to directories first and then to applications.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System.Security.Claims;
using ModelDirectoryType = ZaldeTec.Database.Models.Enums.DirectoryType;

namespace ZaldeTec.Services.ApplicationServices;

/// <inheritdoc />
public sealed class ApplicationService : IApplicationService
{
    private readonly IAuditService _auditService;
    /// <summary>
    /// Shared context on which SaveApplicationRelatedDataAsync stages removals and additions; the
    /// subscribers it creates receive this same instance, so their staged changes go into the same
    /// save.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IUsersService _usersService;
    private readonly ILogger<ApplicationService> _logger;
    private readonly IApplicationRepository _appRepo;
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;
    /// <summary>
    /// Used to build a new publisher for each related-data update, so subscribers registered there
    /// do not outlive that call.
    /// </summary>
    private readonly ZaldeTec.Mediators.Interfaces.IPublisherFactory _publisherFactory;
    private readonly IAppExportModelCreator _appExportModelCreator;
    private readonly IApplicationCreater _appCreater;
    private readonly IApplicationDeleter _appDeleter;
    private readonly IApplicationDuplicater _appDuplicater;
    private readonly IApplicationPublisher _appPublisher;
    private readonly IApplicationImporter _appImporter;
    private readonly IApplicationGetter _appGetter;
    private readonly IFilterService _filterService;
    private readonly IApplicationUpdater _appUpdater;
    private readonly IDwhService _dwhService;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// Stores the injected dependencies as given, with no null checks of its own.
    /// </summary>
    public ApplicationService(ZaldeTecDatabaseContext db,
        IAuditService auditService,
        IDataHandlersService dataHandlersService,
        IUsersService usersService,
        ILogger<ApplicationService> logger,
        IApplicationRepository appRepo,
        IApplicationModifiedInfoService applicationModifiedInfoService,
        ZaldeTec.Mediators.Interfaces.IPublisherFactory publisherFactory,
        IAppExportModelCreator appExportModelCreator,
        IApplicationCreater appCreater,
        IApplicationGetter appGetter,
        IApplicationUpdater appUpdater,
        IApplicationDeleter appDeleter,
        IApplicationDuplicater appDuplicater,
        IApplicationPublisher appPublisher,
        IApplicationImporter appImporter,
        IFilterService filterService,
        IDwhService dwhService,
        ISectionAccessTablesService sectionAccessTablesService,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IAccessCheckerFacade accessCheckerFacade,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger
        )
    {
        _db = db;
        _auditService = auditService;
        _dataHandlersService = dataHandlersService;
        _usersService = usersService;
        _logger = logger;
        _appRepo = appRepo;
        _appModifiedInfoService = applicationModifiedInfoService;
        _publisherFactory = publisherFactory;

        _appExportModelCreator = appExportModelCreator;
        _appDeleter = appDeleter;
        _appImporter = appImporter;
        _appPublisher = appPublisher;
        _appDuplicater = appDuplicater;
        _appGetter = appGetter;
        _appCreater = appCreater;
        _appUpdater = appUpdater;
        _filterService = filterService;
        _dwhService = dwhService;
        _sectionAccessTablesService = sectionAccessTablesService;
        _sharedLocalizer = sharedLocalizer;
        _accessCheckerFacade = accessCheckerFacade;
        _traceEventsLogger = traceEventsLogger;
    }

    public Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Application application,
        ResourceModifierViewModel accessModifiers,
        CancellationToken cToken = default)
        => _appCreater.CreateApplicationInfoViewModelAsync(application, accessModifiers, cToken);

    /// <summary>
    /// The caller supplies both the user id and the creator name; both are passed through
    /// unchanged.
    /// </summary>
    public Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel, string userId, string createdBy)
        => _appCreater.CreateApplicationAsync(applicationModel, userId, createdBy);

    public Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(string userId,
        DirectoryDTO directoryDto,
        DirectoryApplicationsRequest request)
        => _appGetter.GetApplicationsByDirectoryIdAsync(userId, directoryDto, request);

    public Task<IOperationResult<Application>> GetApplicationByIdAsync(int applicationId, CancellationToken cToken = default)
        => _appGetter.GetApplicationByIdAsync(applicationId, cToken);

    public Task<IOperationResult<Application>> GetApplicationByIdAsync(Guid applicationId, CancellationToken cToken = default)
        => _appGetter.GetApplicationByIdAsync(applicationId, cToken);

    /// <inheritdoc />
    public Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
        ApplicationPageRequest request,
        CancellationToken cancellationToken = default)
        => _appGetter.GetPagedAllApplicationsAsync(request, cancellationToken);

    /// <summary>
    /// Single-application export; user and environment are optional and are handed to the export
    /// model creator as they are, null included.
    /// </summary>
    public Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(
        Guid appId,
        bool needDataSourceExport,
        bool needSecurityRulesExport,
        ZaldeTecUser? user = null,
        ExportEnvironmentDto? environmentDto = null,
        CancellationToken cToken = default)
        => _appExportModelCreator.GetApplicationsExportDataAsync(appId, needDataSourceExport, needSecurityRulesExport, user, environmentDto, cToken);

    /// <summary>
    /// Array overload for several applications; its result pairs the export view model with a list
    /// of strings, both produced by the export model creator.
    /// </summary>
    [Obsolete("Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
    public Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetApplicationsExportDataAsync(
        Guid[] appIds,
        bool needDataSourceExport,
        bool needSecurityRulesExport,
        CancellationToken cToken = default)
        => _appExportModelCreator.GetApplicationsExportDataAsync(appIds, needDataSourceExport, needSecurityRulesExport, cToken);

    public Task<IOperationResult<Application>> UpdateApplicationAsync(string userId, Guid applicationId, ApplicationViewModel applicationViewModel)
        => _appUpdater.UpdateApplicationAsync(userId, applicationId, applicationViewModel);

    public Task<IOperationResult<Application>> UpdateApplicationInfoAsync(Guid applicationId, string newName, string? newDescription, string modifierUserId)
        => _appUpdater.UpdateApplicationInfoAsync(applicationId, newName, newDescription, modifierUserId);

    public Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default)
        => _appDeleter.DeleteApplicationAsync(applicationId, cToken);

    public Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds, CancellationToken cToken = default)
        => _appDeleter.BulkDeleteApplicationsAsync(applicationIds, cToken);

    /// <summary>
    /// Overload picked by argument type: an IReadOnlyList of int is treated as directory ids, while
    /// an IList of Guid selects the application-id overload.
    /// </summary>
    public Task<IOperationResult> BulkDeleteApplicationsAsync(IReadOnlyList<int> directoryIds, CancellationToken cToken = default)
        => _appDeleter.BulkDeleteApplicationsAsync(directoryIds, cToken);

    public Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, string userId, bool isAdminApi, CancellationToken cToken = default)
        => _appDuplicater.DuplicateApplicationAsync(model, userId, isAdminApi, cToken);

    public Task<IOperationResult<List<Application>>> MoveApplicationsAsync(string userId, List<Guid> appIds, List<int> destinationDirectoryIds, bool overrideApplication, bool needPublish, CancellationToken cToken = default)
        => _appPublisher.MoveApplicationsAsync(userId, appIds, destinationDirectoryIds, overrideApplication, needPublish, cToken);

    /// <summary>
    /// Internal single-item variant that works on the integer database ids rather than external
    /// Guids.
    /// </summary>
    internal Task<IOperationResult<Application>> MoveApplicationAsync(int applicationId, int directoryId, bool overrideApplication, bool needPublish)
        => _appPublisher.MoveApplicationAsync(applicationId, directoryId, overrideApplication, needPublish);

    /// <summary>
    /// Resolves the external Guid to the stored application, then reads which visualizations the
    /// current user has linked to it and loads them. Any exception along the way, from the
    /// repository or from either query, is returned as an error result rather than thrown.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<Visualization>>> GetVisualizationsByApplicationIdAsync(Guid applicationId, CancellationToken cancellationToken = default)
    {
        try
        {
            var application = await _appRepo.GetAppAsync(applicationId, cancellationToken);
            var userId = await _usersService.GetCurrentUserIdAsync();
            // Link rows are filtered by both user and application, so visualizations another user
            // linked to the same application are not returned.
            var ids = await _db.ApplicationVisualization
                .Where(x => x.UserId == userId && x.ApplicationsId == application.Id)
                .Select(x => x.VisualizationsId)
                .ToListAsync(cancellationToken);
            // The ids are loaded first and then used in a Contains filter; when the user has no
            // links the list is empty and the result is an empty success.
            var data = await _db.Visualizations.Where(x => ids.Contains(x.Id)).ToListAsync(cancellationToken);
            return OperationResult.Success(data);
        }
        catch (Exception e)
        {
            return OperationResult.Error<IEnumerable<Visualization>>(e);
        }
    }

    /// <summary>
    /// Builds one before/after string pair per tracked parameter and keeps only the pairs whose
    /// strings differ. Comparison is on the joined text, so order counts: existing links 3 and 5
    /// against a request of [5, 3] give "3, 5" and "5, 3" and produce a record.
    /// </summary>
    private static List<ChangedParameterRecord> GetChangeParameters(Application sourceApplication,
        ApplicationRelatedDataViewModel applicationParameters)
    {
        // These throw outside the caller's try block, so a null argument surfaces as an exception
        // and not as an error result.
        ArgumentNullException.ThrowIfNull(sourceApplication, nameof(sourceApplication));
        ArgumentNullException.ThrowIfNull(applicationParameters, nameof(applicationParameters));

        List<(string, string, string)> parameters = new List<(string, string, string)>
        {
            ("DatasourceId", sourceApplication.DatasourceId.ToString(), applicationParameters.DatasourceId.ToString()),
            ("ApplicationDataSources", string.Join(", ", sourceApplication.ApplicationDataSources?.Select(x => x.DataSourceId.ToString())), string.Join(", ", applicationParameters.DataSources)),
            ("ApplicationDataSets", string.Join(", ", sourceApplication.ApplicationDataSets?.Select(x => x.DataSetId.ToString())), string.Join(", ", applicationParameters.DataSets)),
        };

        var result = new List<ChangedParameterRecord>();

        foreach (var (parameterName, oldValue, newValue) in parameters)
            if (oldValue != newValue)
                result.Add(new ChangedParameterRecord(parameterName, oldValue, newValue));

        return result;
    }

    /// <summary>
    /// Returns true when the chosen data sets may be linked together. An empty selection is always
    /// accepted. A mix of DWH and non-DWH data sets is rejected.
    /// </summary>
    private async Task<bool> ValidateRelatedDataSetsAsync(
        int applicationId,
        int[] dataSetsIds,
        CancellationToken cToken = default)
    {
        if (dataSetsIds.Length == 0)
        {
            return true;
        }

        // The data source is included because the DWH check and the single-source rule below both
        // look at it.
        var dataSets = await _db.DataSets
            .Include(x => x.DataSource)
            .Where(x => dataSetsIds.Contains(x.Id))
            .ToArrayAsync(cToken);

        // Distinct collapses the per-data-set answers to at most two values, true and false; a
        // length above one means the selection mixes both kinds.
        bool[] dwhUsages = dataSets
            .Select(x => _dwhService.UseDwh(x))
            .Distinct()
            .ToArray();

        if (dwhUsages.Length > 1)
        {
            return false;
        }

        bool useDwh = dwhUsages[0];

        // When section access tables can be obtained for the application, only a DWH selection is
        // valid.
        var accessTablesGetResult = await _sectionAccessTablesService.GetAsync(applicationId, cToken);

        if (accessTablesGetResult.IsSuccess)
        {
            return useDwh;
        }

        // Without access tables, DWH selections pass, and non-DWH selections pass only if every
        // data set comes from one data source. Take(2) stops once a second distinct id appears:
        // sources 4, 4 and 7 give distinct 4 and 7, a count of 2, so false.
        return useDwh
               || dataSets
                   .Select(x => x.DataSourceId)
                   .Distinct()
                   .Take(2)
                   .Count()
               == 1;
    }

    /// <summary>
    /// Replaces the application's data-source and data-set links with the lists in the request,
    /// notifying subscribers around each stage and auditing the outcome. Not-found and failed
    /// validation return early without staging any link change.
    /// </summary>
    public async Task<IOperationResult> SaveApplicationRelatedDataAsync(             
        Application sourceApplication,
        ApplicationRelatedDataViewModel applicationParameters,
        CancellationToken cToken = default)
    {
        // Computed before the DatasourceId assignment below and outside the try, so the records
        // hold the old values and a throw here propagates to the caller without an error audit.
        var changeParameters = GetChangeParameters(sourceApplication, applicationParameters);

        try
        {
            // Both subscribers are given the shared context, so any rows they stage are committed
            // by the single SaveChangesAsync further down.
            IPublisher publisher = _publisherFactory.CreatePublisher();
            var handler = _dataHandlersService.GetDefaultStorableHandler();

            publisher.AddSubscriber(
                new ShadowTablesCleanerSubscriber(
                    _db,
                    handler,
                    _logger));

            publisher.AddSubscriber(
                new ModelRelationshipsActualizerSubscriber(
                    _db));

            Application? application;
            // The new primary data source id is written onto the passed entity before the lookup
            // and validation, so it is already set if either of them returns early.
            sourceApplication.DatasourceId = applicationParameters.DatasourceId;
            using (TraceEventsLogScope<TraceEventsLog>? scope =
                   _traceEventsLogger.DeriveTraceEventsLogScope("Validate related datasets"))
            {
                // The link queries below use the id of this freshly loaded application, while
                // validation and auditing use the passed sourceApplication.
                application = await _appRepo.GetAppOrDefaultAsync(
                    applicationParameters.ApplicationId,
                    cToken);

                if (application is null)
                {
                    // A missing application is audited as a failed update and returned as NotFound
                    // before anything is removed or notified.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", operationObjectName: null,
                        applicationParameters.ApplicationId, "Failed", "Application is not found");

                    return OperationResult.NotFound<Application>();
                }

                // Validation failure returns a localized error without writing an audit record and
                // before any link is removed.
                if (!await ValidateRelatedDataSetsAsync(
                    sourceApplication.Id,
                    applicationParameters.DataSets,
                    cToken))
                {
                    return OperationResult.Error(new Exception(_sharedLocalizer["DifferentDataSources"]));
                }
            }

            ApplicationDataSource[] sourceApplicationDataSources;
            ApplicationDataSet[] sourceApplicationDataSets;
            ApplicationDataSet[] removedApplicationDataSets;
            int[] removedDataSetIds;
            int[] addingDataSetIds;

            using (TraceEventsLogScope<TraceEventsLog>? scope =
                   _traceEventsLogger.DeriveTraceEventsLogScope("Prepare related data changes"))
            {
                // Current data-source links are loaded with their data sources and those sources'
                // data sets, which are needed to find data-set links under dropped sources.
                sourceApplicationDataSources = await _db.ApplicationDataSources
                    .Include(i => i.DataSource)
                    .ThenInclude(t => t.DataSets)
                    .Where(w => w.ApplicationId == application.Id).ToArrayAsync(cToken);

                // A data-source link is dropped when its id is absent from the requested data
                // sources.
                var removedApplicationDataSources = sourceApplicationDataSources
                    .Where(w => !applicationParameters.DataSources.Contains(w.DataSourceId))
                    .ToArray();

                // RemoveRange only marks the rows for deletion; nothing reaches the database until
                // SaveChangesAsync.
                _db.ApplicationDataSources
                    .RemoveRange(removedApplicationDataSources);

                // Data sets are loaded with their fields so the fields of removed sets can be used
                // to drop filters.
                sourceApplicationDataSets = await _db.ApplicationDataSets
                    .Include(x => x.DataSet)
                    .ThenInclude(x => x.Fields)
                    .Where(w => w.ApplicationId == application.Id)
                    .ToArrayAsync(cToken);

                var relatedRemovedDataSetIds =
                    removedApplicationDataSources
                        .SelectMany(s => s.DataSource.DataSets)
                        .Select(s => s.Id)
                        .Distinct()
                        .ToArray();

                // A data-set link is removed if its set belongs to a dropped source or is not
                // requested. Example: request sources [1] and sets [10, 20], where set 20 belongs
                // to a dropped source 2; link 20 is still removed because its source was dropped.
                removedApplicationDataSets = sourceApplicationDataSets
                    .Where(w => relatedRemovedDataSetIds.Contains(w.DataSetId)
                                || !applicationParameters.DataSets.Contains(w.DataSetId))
                    .ToArray();

                // Materialized once so the same ids are sent in the Started, Fixed and Completed
                // removal messages.
                removedDataSetIds =
                [
                    ..removedApplicationDataSets.Select(x => x.DataSetId)
                ];
            }

            using (TraceEventsLogScope<TraceEventsLog>? scope =
                   _traceEventsLogger.DeriveTraceEventsLogScope("Synchronize dependent model data"))
            {
                // Removed/Started goes out before the data-set link removals are staged, so
                // subscribers still see those links in the context.
                await publisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(
                        application.Id,
                        removedDataSetIds,
                        EventChangeType.Removed,
                        EventStage.Started),
                    cToken);

                // Relies on the Fields included in the earlier load; these ids identify the
                // filters that depend on the removed data sets.
                var removedDataSetFieldIds = removedApplicationDataSets
                    .Select(x => x.DataSet)
                    .SelectMany(x => x.Fields)
                    .Select(x => x.Id)
                    .ToArray();

                _db.ApplicationDataSets.RemoveRange(removedApplicationDataSets);

                // Filters built on fields of removed data sets are removed through the filter
                // service, keyed by the internal application id.
                await _filterService.RemoveFiltersAsync(application.Id, removedDataSetFieldIds);

                // Adds a link for each requested data source that has no existing link; sources
                // already linked are left untouched.
                foreach (int dataSourceId in applicationParameters
                             .DataSources
                             .Where(w => sourceApplicationDataSources
                                 .All(a => a.DataSourceId != w))
                             .ToArray())
                {
                    _db.Add(new ApplicationDataSource
                    {
                        ApplicationId = application.Id,
                        DataSourceId = dataSourceId
                    });
                }

                // Only data sets named in the request are loaded; unknown ids simply yield no row.
                var dataSets = await _db.DataSets
                    .Where(w => applicationParameters.DataSets
                        .Contains(w.Id))
                    .ToArrayAsync(cToken);

                // A data set is added when it is requested, not already linked, and its data
                // source is among the requested sources. A requested set whose source is not
                // requested is not linked, and nothing reports it.
                var addingDataSets = dataSets
                    .Where(x => sourceApplicationDataSets.All(y => y.DataSetId != x.Id)
                                && applicationParameters.DataSources.Contains(x.DataSourceId));

                // ToArray evaluates the lazy filter once, so the Added messages and the insert
                // loop use the same ids.
                addingDataSetIds =
                    addingDataSets
                        .Select(x => x.Id)
                        .ToArray();

                // All four Started/Fixed notifications go out before SaveChangesAsync. Subscribers
                // work on staged, unsaved changes, and whatever they add to the context is
                // committed with the link changes.
                await publisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(
                        application.Id,
                        addingDataSetIds,
                        EventChangeType.Added,
                        EventStage.Started),
                    cToken);

                // Staged after Added/Started, so that notification goes out before the new
                // data-set links exist in the context.
                foreach (int dataSetId in addingDataSetIds)
                {
                    _db.Add(new ApplicationDataSet()
                    {
                        ApplicationId = application.Id,
                        DataSetId = dataSetId
                    });
                }

                // Fixed messages follow all staging, so subscribers see the final set of staged
                // links before the commit.
                await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(
                        application.Id,
                        removedDataSetIds,
                        EventChangeType.Removed,
                        EventStage.Fixed),
                    cToken);

                await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(
                        application.Id,
                        addingDataSetIds,
                        EventChangeType.Added,
                        EventStage.Fixed),
                    cToken);
            }

            using (TraceEventsLogScope<TraceEventsLog>? scope =
                   _traceEventsLogger.DeriveTraceEventsLogScope("Save related data changes"))
            {
                // One save commits the link removals, link additions and whatever the subscribers
                // staged; if it throws, no Completed message is sent and the catch writes an error
                // audit.
                await _db.SaveChangesAsync(cToken);
            }

            using (TraceEventsLogScope<TraceEventsLog>? scope =
                   _traceEventsLogger.DeriveTraceEventsLogScope("Finalize related data update"))
            {
                // Completed is sent only after the save succeeds, so subscribers can rely on the
                // new links being stored.
                await publisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(
                        application.Id,
                        removedDataSetIds,
                        EventChangeType.Removed,
                        EventStage.Completed),
                    cToken);

                await publisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(
                        application.Id,
                        addingDataSetIds,
                        EventChangeType.Added,
                        EventStage.Completed),
                    cToken);

                // The success audit and the modified-info update run after the Completed
                // notifications. A failure in any of these three still reaches the catch and logs
                // an error audit even though the data is already saved.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApplicationRelatedDataEdited,
                    ImportanceLevel.Info,
                    "Application",
                    sourceApplication.Name,
                    sourceApplication.ExternalId.ToString(),
                    changeParameters,
                    "Success",
                    "Application related data (models, FKeys for data connections and dataSets) was updated");

                // Its result is not checked, so an unsuccessful modified-info update still lets
                // the method report success.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(sourceApplication.ExternalId,
                    cToken: cToken);
            }

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            // The error audit reuses the change records computed at the start, so it lists the
            // intended changes whether or not any of them were saved.
            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.ApplicationRelatedDataEdited,
                "Application",
                sourceApplication.Name,
                sourceApplication.ExternalId.ToString(),
                changeParameters,
                e.Message);

            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Импорт приложений
    /// </summary>
    /// <param name="ownerId">Id пользователя, который производит импорт</param>
    /// <param name="applications">Настройки импорта приложений</param>
    /// <param name="applicationsExportView">Экспортируемые данные о приложении</param>
    /// <param name="needDataSourceExport"> Нужен ли экспорт источников данных</param>
    /// <param name="exportSecurityRules">Нужен ли экспорт правил безопасности</param>
    /// <param name="filePath">Полный путь к файлу</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    public Task<IOperationResult> ImportApplicationsAsync(string ownerId,
        List<AppImportInfo> applications,
        ApplicationsExportViewModel applicationsExportView,
        bool needDataSourceExport,
        bool exportSecurityRules,
        string filePath,
        CancellationToken cToken)
        => _appImporter.ImportApplicationsAsync(
            ownerId,
            applications,
            applicationsExportView,
            needDataSourceExport,
            exportSecurityRules,
            filePath,
            cToken);

    /// <summary>
    /// The file name may be null; it is passed on to the importer unchanged.
    /// </summary>
    public Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(string? fileName, ApplicationsExportViewModel applicationsExportView, CancellationToken cToken)
        => _appImporter.ImportPreviewAsync(fileName, applicationsExportView, cToken);

    /// <summary>
    /// Single-application import driven by a request model, alongside the list-based overload
    /// above.
    /// </summary>
    public Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
        ApplicationsExportViewModel applicationsExportView, CancellationToken cToken = default)
        => _appImporter.ImportApplicationAsync(importModel, applicationsExportView, cToken);

    /// <inheritdoc />
    public async Task<IEnumerable<Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user)
    {
        // Personal (user) directories are left out of the tree even when the caller could read them.
        var query = await _accessCheckerFacade.GetAccessibleResourcesAsync<Directory, int>(AllowOperationType.Read);
        var directoriesQuery = query
            .Where(d => d.DirectoryType != ModelDirectoryType.Personal);

        // No tracking because the directories' Applications collections are filled in below and
        // these entities are never saved.
        var directories = await directoriesQuery
            .AsNoTracking()
            .ToListAsync();

        // With no readable directories the application query is skipped and the empty list is
        // returned.
        if (!directories.Any())
            return directories;

        // Joins against the directory query itself, not the loaded list, so the directory access
        // filter and the personal-directory exclusion are applied again in the same SQL.
        var applicationsQuery = _db.Applications
            .Include(app => app.Directory)
            .Join(directoriesQuery,
                application => application.DirectoryId,
                directory => directory.Id,
                (application, _) => application);
                
        // A second access filter on the applications themselves, so an application the caller
        // cannot read is left out even when its directory is readable.
        applicationsQuery = (await _accessCheckerFacade
            .AddAccessFilterAsync<Application, int>(applicationsQuery, AllowOperationType.Read))!;

        var applications = await applicationsQuery
            .AsNoTracking()
            .ToListAsync();

        // Groups in memory; a directory with no readable applications gets an empty list, not
        // null.
        foreach (var directory in directories)
            directory.Applications = applications.Where(x => x.DirectoryId == directory.Id).ToList();

        return directories;
    }
}
