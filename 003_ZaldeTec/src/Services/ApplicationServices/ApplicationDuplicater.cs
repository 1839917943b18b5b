/*
 * Copies an application into a user's personal directory. The copy takes along the application's
 * shared bookmarks, expressions, calendars, data set links, section access table, dashboards,
 * restrictions, model relationships and theme, and can also duplicate its data sets.
 * DuplicateApplicationAsync runs the steps in a fixed order inside one transaction, which joins an
 * outer transaction when one exists. Every helper adds entities to the same database context, and
 * several of them call SaveChanges on it. Maps from original ids to new entities (bookmarks,
 * expressions, data sets, fields) are built in early steps and passed to later ones, so that
 * copies point at copies instead of originals. At the end a DuplicatedApplicationMessage goes to a
 * shadow-relationships subscriber and the transaction is committed; an exception at any step
 * becomes a generic localized error result.
 */
#region

using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Exceptions.Concrete.SectionAccessTable;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.AppModels.DataSetReplacers;
using ZaldeTec.Services.ApplicationServices.DashboardDuplication;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;

#endregion

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// All duplication steps share one injected database context, so an entity added by one helper is
/// written by whichever SaveChanges runs next, even one called from another helper.
/// </summary>
public sealed class ApplicationDuplicater : IApplicationDuplicater
{
    #region Dependencies

    /// <summary>
    /// This is the shared unit of work for the whole duplication; helpers depend on entities added
    /// earlier still being tracked here when they save.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly ILogger<ApplicationService> _logger;
    private readonly IAuditService _auditService;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IDataSetsService _dataSetsService;
    private readonly IUsersService _usersService;
    private readonly IMapper _mapper;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IConditionalFormatService _conditionalFormatService;
    private readonly IConditionalDisplayService _conditionalDisplayService;
    private readonly IApplicationRepository _appRepo;
    private readonly IApplicationViewSettingsService _applicationViewSettingsService;
    private readonly RestrictionsService _restrictionsService;
    /// <summary>
    /// This field is set from the constructor parameter of concrete type
    /// DuplicatedDataSetReplacerFactory, not from a resolved IDataSetReplacerFactory, so every
    /// replacer used in DuplicateDataSetsAsync comes from that factory.
    /// </summary>
    private readonly IDataSetReplacerFactory _dataSetReplacerFactory;
    private readonly ICalendarDataSetsService _calendarDataSetsService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IEtlService _etlService;
    private readonly IDuplicateApplicationDashboardsService _duplicateApplicationDashboardsService;

    public ApplicationDuplicater(ZaldeTecDatabaseContext db, IPublisherFactory publisherFactory,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager, IDataHandlersService dataHandlersService,
        ILogger<ApplicationService> logger, IAuditService auditService,
        IStringLocalizer<SharedResource> sharedLocalizer, IDataSetsService dataSetsService,
        IUsersService usersService, IMapper mapper, ISectionAccessTablesService sectionAccessTablesService,
        IConditionalFormatService conditionalFormatService,
        IConditionalDisplayService conditionalDisplayService, IApplicationRepository appRepo,
        IApplicationViewSettingsService applicationViewSettingsService, ICalendarDataSetsService calendarDataSetsService,
        RestrictionsService restrictionsService,
        DuplicatedDataSetReplacerFactory duplicatedDataSetReplacerFactory, IAccessCheckerFacade accessCheckerFacade,
        IEtlService etlService, IDuplicateApplicationDashboardsService duplicateApplicationDashboardsService)
    {
        _db = db;
        _publisherFactory = publisherFactory;
        _transactionManager = transactionManager;
        _dataHandlersService = dataHandlersService;
        _logger = logger;
        _auditService = auditService;
        _sharedLocalizer = sharedLocalizer;
        _dataSetsService = dataSetsService;
        _usersService = usersService;
        _mapper = mapper;
        _sectionAccessTablesService = sectionAccessTablesService;
        _conditionalFormatService = conditionalFormatService;
        _conditionalDisplayService = conditionalDisplayService;
        _appRepo = appRepo;
        _applicationViewSettingsService = applicationViewSettingsService;
        _restrictionsService = restrictionsService;
        _dataSetReplacerFactory = duplicatedDataSetReplacerFactory;
        _calendarDataSetsService = calendarDataSetsService;
        _accessCheckerFacade = accessCheckerFacade;
        _etlService = etlService;
        _duplicateApplicationDashboardsService = duplicateApplicationDashboardsService;
    }

    #endregion

    /// <summary>
    /// model.Id is the source application's external Guid, and model.UserId becomes the owner of
    /// the copy. userId (the caller) is only used as the acting user when isAdminApi is false.
    /// Results are NotFound when the source or the target personal directory is missing, Error when
    /// model.UserId is empty or any step throws, and Success carrying the new tracked application
    /// otherwise.
    /// </summary>
    public async Task<IOperationResult<Application>> DuplicateApplicationAsync(
        DuplicatingApplicationViewModel model,
        string userId,
        bool isAdminApi,
        CancellationToken cToken = default)
    {
        // Создаём паблишер для общения с классами ядра.
        var publisher = _publisherFactory.CreatePublisher();
        // The subscriber is registered before any work so that it can receive the
        // DuplicatedApplicationMessage published after all steps have succeeded.
        publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db,
            _dataHandlersService.GetDefaultStorableHandler(),
            _logger));

        // Транзакция с проверкой на вложенность. Если это вложенная транзакция - она будет не создана, а присоединена к родительской транзакции
        await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
        // Failures in nested steps end up in the catch below. These include a bulk data set
        // duplication error, a section access table exception and a data set replacement error. In
        // that case the transaction is not committed.
        try
        {
            // The source is read untracked by its external Guid, with its Directory included; the
            // lookup returns null when no application has that ExternalId.
            var sourceApplication = await GetSourceApplicationAsync(model.Id);
            if (sourceApplication == null)
            {
                await LogApplicationNotFoundAsync(model.Id);
                return OperationResult.NotFound<Application>();
            }

            // This check comes after the source lookup, so a missing source is reported as
            // NotFound even when UserId is also empty.
            if (model.UserId.IsNullOrEmptyString())
                return OperationResult.Error<Application>(new UserNotFoundException(_sharedLocalizer["UserIsNotFound"]));

            // Data sets, data sources and dashboards must be on the source before cloning starts,
            // because every later step reads them from sourceApplication.
            await LoadRelatedDataAsync(sourceApplication, isAdminApi);

            // A NotFound result for a missing personal directory is returned unchanged to the
            // caller.
            var opDuplicateApp = await CreateBaseDuplicateAsync(sourceApplication, model, userId);
            if (opDuplicateApp.Status != StatusOperation.Success)
                return opDuplicateApp;


            var app = opDuplicateApp.Result;
            // The bookmark clones reference the new application through navigation, so the single
            // save below inserts both and gives app.Id a value. Later steps need app.Id for
            // expression references, the section access table and restrictions.
            var origIdToNewBookmarkMap = await DuplicateBookmarksAsync(sourceApplication, app);
            _db.Add(app);
            await _db.SaveChangesAsync(cToken);

            // Шаг 2. Дублируем выражения.
            var expressionsPublicMapping = await DuplicateExpressionsAsync(sourceApplication);

            // Шаг 3. Дублируем календари.
            var newCalendarFields = await _calendarDataSetsService.CloneCalendarsAsync(
                sourceApplication,
                app,
                model.UserId, cToken);

            // After this call returns, every nested entity has been saved; it throws instead of
            // returning a status, and the catch block handles that.
            await DuplicateNestedDataAsync(isAdminApi, model, userId, app, sourceApplication, expressionsPublicMapping,
                newCalendarFields, origIdToNewBookmarkMap, cToken);

            // Audit records are written only after all copying succeeded, so a failed duplication
            // never gets a Success record.
            await FinalizeDuplicationAsync(sourceApplication, app);

            // The message carries internal int ids, which are valid only because app has already
            // been saved.
            await publisher.NotifySubscribersAsync(new DuplicatedApplicationMessage(sourceApplication.Id, app.Id),
                cToken);

            // The commit happens only when a transaction object was returned here; when this call
            // joined an outer transaction, the outer owner decides.
            await transaction.CommitIfNotNullAsync(cToken);
            return OperationResult.Success(app);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            // The caller only gets a localized generic message; the exception details go to the
            // log only.
            return OperationResult.Error<Application>(_sharedLocalizer["UnexpectedExceptionHasOccurred"]);
        }
    }

    /// <summary>
    /// Returns null when no application matches. AsNoTracking keeps the source detached, so
    /// collections assigned to it later are not tracked as changes to the original.
    /// </summary>
    private Task<Application?> GetSourceApplicationAsync(Guid applicationId)
    {
        return _db.Applications
            .AsNoTracking()
            .Include(d => d.Directory)
            .FirstOrDefaultAsync(x => x.ExternalId == applicationId);
    }

    /// <summary>
    /// Writes a Failed Duplicate audit record that has only the requested id, because no name
    /// exists for a missing application.
    /// </summary>
    private Task LogApplicationNotFoundAsync(Guid applicationId)
    {
        return _auditService.AddEventAuditRecordAsync(
            LoggableAction.Duplicate,
            "application",
            operationObjectName: null,
            operationObjectId: applicationId,
            operationResult: "Failed",
            message: "Application is not found");
    }

    /// <summary>
    /// Attaches data sets, data sources and dashboards to the untracked source. Dashboards are
    /// narrowed to the ones the access checker allows for Read unless the request comes through the
    /// admin API, so a non-admin copy holds only readable dashboards.
    /// </summary>
    private async Task LoadRelatedDataAsync(Application sourceApplication, bool isAdminApi)
    {
        // Загружаем ApplicationDataSets с Parameters, Fields и DataSource
        var applicationDataSets = await _db.ApplicationDataSets
            .Include(x => x.DataSet)
            .Where(x => x.ApplicationId == sourceApplication.Id)
            .ToListAsync();

        // Parameters, fields and the data source are loaded with three explicit queries per data
        // set. For example, a source with 4 data sets costs 1 + 12 queries.
        foreach (var appDataSet in applicationDataSets)
        {
            await _db.Entry(appDataSet.DataSet)
                .Collection(x => x.Parameters)
                .LoadAsync();

            await _db.Entry(appDataSet.DataSet)
                .Collection(x => x.Fields)
                .LoadAsync();

            await _db.Entry(appDataSet.DataSet)
                .Reference(x => x.DataSource)
                .LoadAsync();
        }

        // The loaded list replaces the navigation on the detached source, and later steps clone
        // from this list.
        sourceApplication.ApplicationDataSets = applicationDataSets;

        sourceApplication.ApplicationDataSources = await _appRepo
            .GetApplicationDataAsync<ApplicationDataSource>(
                predicate: x => x.ApplicationId == sourceApplication.Id);

        sourceApplication.Dashboards = await _appRepo
            .GetApplicationDataAsync<Dashboard>(
                predicate: x => x.ApplicationId == sourceApplication.Id,
                include: d => d.Items);

        // Admin API calls keep every dashboard; all other calls filter them through
        // AddAccessFilterAsync.
        if (!isAdminApi)
        {
            sourceApplication.Dashboards = (await _accessCheckerFacade
                    .AddAccessFilterAsync<Dashboard, int>(sourceApplication.Dashboards, AllowOperationType.Read))
                .ToList();
        }
    }

    /// <summary>
    /// Создаёт дубликат приложения с подготовленными полями.
    /// </summary>
    private async Task<OperationResult<Application>> CreateBaseDuplicateAsync(
        Application sourceApplication,
        DuplicatingApplicationViewModel model,
        string userId)
    {
        // Looks up model.UserId's personal directory together with its applications, whose names
        // are needed to name the copy.
        var directory = await _appRepo.GetApplicationElementAsync<Directory>(
            x => x.OwnerId == model.UserId && x.DirectoryType == DirectoryType.Personal,
            d => d.Applications);

        // An Id of 0 counts as missing as well, so an unsaved directory is never used as the
        // target.
        if (directory == null || directory.Id == 0)
            return OperationResult.NotFound<Application>();

        // Clone builds the copy; after it, only the owner, name and directory are set here.
        var newApplication = sourceApplication.Clone();
        newApplication.OwnerId = model.UserId;
        // The copy's name is derived from the original name and the names of all applications
        // already in the target directory.
        newApplication.Name = NamingHelper.GetNameToCopyPreview(
            newApplication.Name,
            directory.Applications.Select(app => app.Name).ToArray());
        newApplication.DirectoryId = directory.Id;
        newApplication.Directory = directory;

        return newApplication;
    }

    /// <summary>
    /// Copies only Shared bookmarks that belong to the application and not to a dashboard. The map
    /// key is the original bookmark id and the value is the tracked clone, whose Id is known only
    /// after the next save.
    /// </summary>
    private async Task<Dictionary<int, FilterBookmark>> DuplicateBookmarksAsync(Application source, Application duplicate)
    {
        var bookmarkMapping = new Dictionary<int, FilterBookmark>();
        (await _appRepo
            .GetApplicationDataAsync<FilterBookmark>(predicate: w => w.ApplicationId == source.Id && w.DashboardId == null && w.Type == DirectoryType.Shared))
            .ForEach(x => CloneBookmarks(x, duplicate, bookmarkMapping));
        return bookmarkMapping;
    }

    private void CloneBookmarks(FilterBookmark filterBookmark, Application app, Dictionary<int, FilterBookmark> bookMarks)
    {
        var clone = filterBookmark.Clone();
        clone.Application = app;
        _db.Add(clone);
        // The map stores the entity, not its Id, so later readers see the database-generated Id
        // once SaveChanges has run.
        bookMarks.Add(filterBookmark.Id, clone);
    }

    /// <summary>
    /// Returns original expression id mapped to a clone plus its variable flag. Clone runs in the
    /// final projection, and the clones are added to the context without being saved here.
    /// </summary>
    private async Task<Dictionary<int, (Expression Expression, bool IsVariable)>> DuplicateExpressionsAsync(Application source)
    {
        var expressions = await _db.ExpressionApplicationReferences
            .Where(x => x.ApplicationId == source.Id)
            .Select(x => new
            {
                OriginalId = x.Expression.Id,
                CloneExpression = x.Expression.Clone(),
                IsVariable = x.IsVariable
            })
            .AsNoTracking()
            .ToListAsync();

        // These clones are written by the next SaveChanges on the shared context.
        _db.AddRange(expressions.Select(x => x.CloneExpression));

        return expressions
            .ToDictionary(x => x.OriginalId, x => (x.CloneExpression, x.IsVariable));
    }

    private async Task DuplicateNestedDataAsync(
        bool isAdminApi,
        DuplicatingApplicationViewModel model,
        string userId,
        Application duplicatedApplication,
        Application sourceApplication,
        Dictionary<int, (Expression Expression, bool IsVariable)> expressionsPublicMapping,
        Dictionary<int, DataSetField>? newCalendarFields,
        Dictionary<int, FilterBookmark> origIdToNewBookmarkMap,
        CancellationToken cToken = default)
    {
        var applicationId = sourceApplication.Id;
        var appExternalId = sourceApplication.ExternalId;
        var dubApplicationId = duplicatedApplication.Id;
        // Under the admin API the work acts for the target user (model.UserId); otherwise it acts
        // for the caller.
        var personalUserId = isAdminApi ? model.UserId : userId;

        // Creates one reference from the copy to each cloned expression and keeps the original's
        // IsVariable flag.
        var expressionApplicationReferences = expressionsPublicMapping.Select(x => new ExpressionApplicationReference
        {
            ApplicationId = dubApplicationId,
            ExpressionId = x.Value.Expression.Id,
            IsVariable = x.Value.IsVariable
        });
        _db.ExpressionApplicationReferences.AddRange(expressionApplicationReferences);

        // Both maps stay empty unless DuplicateDataSets is set, and then the copies keep pointing
        // at the original data sets and fields.
        IReadOnlyDictionary<int, DataSet> originalToNewDataSetsMapping = new Dictionary<int, DataSet>();
        IReadOnlyDictionary<int, DataSetField> originalToNewFieldsMapping = new Dictionary<int, DataSetField>();

        // Дублируем ApplicationDataSources и ApplicationDataSets
        var mapDataSources = sourceApplication.ApplicationDataSets
            .Where(a => a.DataSet.Type != EtlTableType.Calendar)
            .ToArray();

        // Creates one data source link per distinct DataSourceId. For example, data sets on
        // sources 7, 7 and 9 produce links for 7 and 9 only.
        foreach (var dataSourceId in mapDataSources.Select(x => x.DataSet.DataSourceId).Distinct())
        {
            var newAppDataSource = new ApplicationDataSource
            {
                DataSourceId = dataSourceId
            };
            duplicatedApplication.ApplicationDataSources.Add(newAppDataSource);
        }

        // Each cloned link still refers to the original data set; DuplicateDataSetsAsync later
        // swaps in the duplicate when data sets are duplicated.
        foreach (var appDataSet in mapDataSources)
        {
            var newAppDataSet = appDataSet.Clone();
            newAppDataSet.Application = duplicatedApplication;
            duplicatedApplication.ApplicationDataSets.Add(newAppDataSet);
        }

        if (model.DuplicateDataSets)
        {
            var opBulkDuplicateDataSets = await _dataSetsService.BulkDuplicateDataSetsAsync(
                mapDataSources.Select(s => s.DataSet).ToArray(),
                model.UserId,
                cToken
            );

            if (opBulkDuplicateDataSets.IsSuccess)
            {
                originalToNewDataSetsMapping = opBulkDuplicateDataSets.Result.DataSetsMap;
                originalToNewFieldsMapping = opBulkDuplicateDataSets.Result.FieldMap;
            }
            else
            {
                // Throwing here aborts the whole duplication through the outer catch and leaves
                // the transaction uncommitted.
                throw opBulkDuplicateDataSets.Exception
                      ?? new Exception("BulkDuplicateDataSets error: " + opBulkDuplicateDataSets.ResultMessage);
            }
        }

        // Builds a map from original field id to new field id for the section access table; it is
        // empty when data sets were not duplicated.
        var origFieldIdToNewFieldIdMap = originalToNewFieldsMapping.ToDictionary(k => k.Key, v => v.Value.Id);
        var opDupSecAccessTable = await _sectionAccessTablesService.DuplicateAsync(
            sourceApplication.Id, duplicatedApplication.Id, origFieldIdToNewFieldIdMap, cToken);

        // Only the Exception status aborts. Any other non-success status skips the scheduler step
        // without an error.
        if (opDupSecAccessTable.Status == StatusOperation.Exception)
        {
            throw new DuplicateSectionAccessTableException(opDupSecAccessTable?.Exception?.Message);
        }

        if (opDupSecAccessTable.Status == StatusOperation.Success)
        {
            SectionAccessTableRepositoryModel duplicatedTableForSectionAccess = opDupSecAccessTable.Result!;
            // The copied table's load schedule is recreated with the same cron expression, enabled
            // flag and time zone. A failure here is only logged and does not stop the duplication.
            if (duplicatedTableForSectionAccess.LoadScheduler != null)
            {
                var opCreateSchedule = await _etlService.CreateOrChangeEtlSchedulerAsync(
                    new DataSetSchedulerViewModel
                    {
                        EtlTableId = duplicatedTableForSectionAccess.Id,
                        CronExpression = duplicatedTableForSectionAccess.LoadScheduler.CronExpression,
                        Enabled = duplicatedTableForSectionAccess.LoadScheduler.IsEnabled,
                        TimeZone = duplicatedTableForSectionAccess.LoadScheduler.TimeZone
                    }, cToken);
                if (opCreateSchedule.Status != StatusOperation.Success)
                {
                    _logger.LogError(opCreateSchedule?.Exception?.Message);
                }
            }
        }

        // The dashboard context gets duplicated fields and calendar fields merged into one map.
        // ToDictionary throws if the same original field id appears in both.
        var ctx = new DuplicateApplicationDashboardsContext(
            model,
            duplicatedApplication,
            sourceApplication,
            expressionsPublicMapping,
            origIdToNewBookmarkMap,
            personalUserId,
            (originalToNewFieldsMapping ?? new Dictionary<int, DataSetField>())
            .Concat(newCalendarFields ?? new Dictionary<int, DataSetField>())
            .ToDictionary());

        await _duplicateApplicationDashboardsService.DuplicateApplicationDashboardsAsync(ctx, cToken);

        // Runs after dashboards were duplicated, so the data set swap also applies to dashboards
        // already created for the copy.
        await DuplicateDataSetsAsync(personalUserId, model, duplicatedApplication, originalToNewDataSetsMapping, cToken);

        // Builds the same merged field map again, this time for remapping model relationships.
        var newFieldIds = newCalendarFields
            .Concat(originalToNewFieldsMapping)
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        await DuplicateApplicationElementsAsync(duplicatedApplication, newFieldIds, appExternalId);

        await DuplicateApplicationThemeAsync(applicationId, duplicatedApplication.ExternalId, cToken);

        // By this point the restrictions copied in DuplicateApplicationElementsAsync have been
        // saved, so they are read back for the new application id and passed to UpdateRangeAsync.
        var restrictions = await _restrictionsService.GetRestrictionsByAppIdAsync(duplicatedApplication.Id, cToken);
        await _restrictionsService.UpdateRangeAsync(restrictions);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// For each duplicated non-calendar data set, uses a replacer to switch the copy from the
    /// original data set to its duplicate. This happens only when the acting user has access. The
    /// final SaveChanges runs even when DuplicateDataSets is false.
    /// </summary>
    private async Task DuplicateDataSetsAsync(
        string userId,
        DuplicatingApplicationViewModel model,
        Application duplicatedApplication,
        IReadOnlyDictionary<int, DataSet> duplicatedDatasets,
        CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        if (model.DuplicateDataSets)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(userId);
            ArgumentNullException.ThrowIfNull(duplicatedApplication);
            ArgumentNullException.ThrowIfNull(duplicatedDatasets);

            // The keys are original data set ids; duplicates of type Calendar are skipped.
            var dataSetIds = duplicatedDatasets.Where(kvp => kvp.Value.Type != EtlTableType.Calendar).Select(kvp => kvp.Key);

            UserInfo userInfo = await _usersService.GetCachedUserInfoAsync(userId);
            foreach (var dataSetId in dataSetIds)
            {
                // The keys come from the same dictionary, so this guard only throws if the map
                // changes during the loop.
                if (!duplicatedDatasets.TryGetValue(dataSetId, out var duplicateDataset))
                {
                    throw new KeyNotFoundException($"Нет дубликата набора. {nameof(dataSetId)}: {dataSetId}");
                }
                // The flag is true only for a non-admin user without Update rights on the new
                // application. Such a user can still proceed when the copy's directory is personal
                // to them.
                bool isAccessCheckRequired = !userInfo.IsAdmin && !await _accessCheckerFacade
                    .WithUser(userId)
                    .CheckAsync<ModelApplication, int>(duplicatedApplication.Id, AllowOperationType.Update, cToken);

                if (!isAccessCheckRequired || duplicatedApplication.Directory.IsAccessibleAsPersonal(userId))
                {
                    // Skips data sets whose duplicate is already linked to the application, so the
                    // replacement is not applied twice.
                    if (!await _db.ApplicationDataSets
                            .AnyAsync(w => w.ApplicationId == duplicatedApplication.Id
                                           && w.DataSetId == duplicateDataset.Id, cToken))
                    {
                        // Loads the original data set with its fields; FirstAsync throws if the
                        // data set is gone.
                        var dataSet = await _db.DataSets
                            .Include(dataSet => dataSet.Fields)
                            .FirstAsync(dataSet => dataSet.Id == dataSetId, cToken);

                        var dataSetReplacer = _dataSetReplacerFactory
                            .CrateDataSetReplacer(duplicatedApplication, dataSet, duplicateDataset, userId);

                        try
                        {
                            await dataSetReplacer.ReplaceDataSetAsync(cToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(
                                ex,
                                "Failed to replace duplicated dataset {CurrentDataSetId} with {DuplicateDataSetId} in application {ApplicationId}",
                                dataSetId,
                                duplicateDataset.Id,
                                duplicatedApplication.Id);
                            // The error is rethrown after logging so the outer catch turns it into
                            // an error result and the commit is skipped.
                            throw;
                        }
                    }
                }
            }
        }

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Saves pending changes, then writes two Success audit records: a Duplicate record on the
    /// source and a Create record on the copy that names the source.
    /// </summary>
    private async Task FinalizeDuplicationAsync(Application source, Application duplicate)
    {
        await _db.SaveChangesAsync();

        await _auditService.AddEventAuditRecordAsync(
            LoggableAction.Duplicate,
            "application",
            source.Name,
            source.ExternalId,
            "Success",
            null);

        await _auditService.AddEventAuditRecordAsync(
            LoggableAction.Create,
            "application",
            duplicate.Name,
            duplicate.ExternalId,
            "Success",
            $"Duplicated from: {source.Name} (ID: {source.ExternalId})");
    }

    /// <summary>
    /// Copies only the selected theme id to the new application's external id; if the source has no
    /// view settings, nothing happens.
    /// </summary>
    private async Task DuplicateApplicationThemeAsync(int sourceAppId, Guid applicationId, CancellationToken cToken = default)
    {
        var appViewSettings = await _applicationViewSettingsService.GetByApplicationIdAsync(sourceAppId, cToken);
        if (appViewSettings == null)
        {
            return;
        }

        await _applicationViewSettingsService.CreateOrUpdateAsync(applicationId, appViewSettings.SelectedThemeId, cToken);
    }

    /// <summary>
    /// Attaches a bookmark to the given application and adds it to the dashboard's bookmark
    /// collection after setting DashboardId to 0.
    /// </summary>
    private static void UpdateBookmarks(FilterBookmark bookmark, Application app, Dashboard dashboard)
    {
        bookmark.Application = app;
        bookmark.DashboardId = 0;
        dashboard.FilterBookmarks.Add(bookmark);
    }

    /// <summary>
    /// Recreates button and image actions that point at copied bookmarks or dashboards. Each new
    /// action refers to the new settings, bookmark or dashboard ids taken from the maps, which
    /// therefore must hold saved entities.
    /// </summary>
    private async Task ReplaceDashboardItemActionsAsync(
        Dictionary<int, FilterBookmark> origIdToNewBookmarkMap,
        Dictionary<int, Dashboard> origIdToNewDashboardMap,
        Dictionary<int, DashboardItemImageViewSettings> origIdToNewImageSettingsMap,
        Dictionary<int, DashboardItemButtonViewSettings> origIdToNewButtonSettingsMap,
        CancellationToken cToken)
    {
        // Keeps only actions whose bookmark is in the map and whose button or image settings id is
        // in the matching settings map. The Keys.Contains calls become IN filters in the query.
        var bookmarkActions = (await _db.DashboardItemBookmarkActions.AsNoTracking()
                    .Where(a =>
                        a.FilterBookmarkId.HasValue && origIdToNewBookmarkMap.Keys.Contains(a.FilterBookmarkId.Value)
                        && ((a.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys
                                .Contains(a.DashboardItemButtonViewSettingsId.Value))
                            || (a.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(
                                a.DashboardItemImageViewSettingsId.Value))))
                    .ToListAsync(cToken))
                .Select(a =>
                {
                    // The bookmark indexer cannot miss because the filter required the key. A
                    // settings id that is absent from its map becomes null, so the action is
                    // linked to at most the settings that were copied.
                    return new DashboardItemBookmarkAction
                    {
                        DashboardItemActionType = a.DashboardItemActionType,
                        DashboardItemButtonViewSettingsId = a.DashboardItemButtonViewSettingsId.HasValue
                                                            && origIdToNewButtonSettingsMap
                            .GetValueOrDefault(a.DashboardItemButtonViewSettingsId.Value) is { } bsonButtonViewSettingsType
                            ? bsonButtonViewSettingsType.Id
                            : null,

                        DashboardItemImageViewSettingsId = a.DashboardItemImageViewSettingsId.HasValue
                                                           && origIdToNewImageSettingsMap
                            .GetValueOrDefault(a.DashboardItemImageViewSettingsId.Value) is
                            { } dashboardItemtImageViewSettings
                            ? dashboardItemtImageViewSettings.Id
                            : null,
                        FilterBookmarkId = origIdToNewBookmarkMap[a.FilterBookmarkId!.Value].Id,
                    };
                })
                .ToList()
            ;

        // Takes Navigate actions whose target dashboard was copied, plus Navigate actions with no
        // target, as long as their button or image settings were copied.
        var navigationActions = (await _db.DashboardItemNavigationActions.AsNoTracking()
                    .Where(a =>
                        ((a.DashboardItemActionType == DashboardItemActionType.Navigate && a.DashboardId.HasValue &&
                          origIdToNewDashboardMap.Keys.Contains(a.DashboardId.Value))
                         || (a.DashboardItemActionType == DashboardItemActionType.Navigate && !a.DashboardId.HasValue))
                        && ((a.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys.Contains(
                                a.DashboardItemButtonViewSettingsId.Value))
                            || (a.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(
                                a.DashboardItemImageViewSettingsId.Value))))
                    .ToListAsync(cToken))
                .Select(a => new NavigationAction
                {
                    DashboardItemActionType = a.DashboardItemActionType,
                    DashboardItemButtonViewSettingsId = a.DashboardItemButtonViewSettingsId.HasValue
                                                        && origIdToNewButtonSettingsMap
                        .GetValueOrDefault(a.DashboardItemButtonViewSettingsId.Value) is { } bsonButtonViewSettingsType
                        ? bsonButtonViewSettingsType.Id
                        : null,

                    DashboardItemImageViewSettingsId = a.DashboardItemImageViewSettingsId.HasValue
                                                       && origIdToNewImageSettingsMap
                        .GetValueOrDefault(a.DashboardItemImageViewSettingsId.Value) is
                        { } dashboardItemtImageViewSettings
                        ? dashboardItemtImageViewSettings.Id
                        : null,
                    DashboardId = a.DashboardId.HasValue
                        ? origIdToNewDashboardMap[a.DashboardId.Value].Id
                        : null
                }).ToList()
            ;

        // Both sets of new actions are added and written together in a single save.
        await _db.DashboardItemBookmarkActions.AddRangeAsync(bookmarkActions, cToken);
        await _db.DashboardItemNavigationActions.AddRangeAsync(navigationActions, cToken);
        await _db.SaveChangesAsync(cToken);
    }

    // Методы вспомогательные.
    private async Task DuplicateApplicationElementsAsync(Application app, Dictionary<int, DataSetField> newFieldIds, Guid sourceApplicationId)
    {
        // Restrictions are added first and model relationships second, and one save writes both.
        await DuplicateRestrictionsAsync(app);
        await DuplicateModelRelationshipsAsync(app, newFieldIds, sourceApplicationId);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies restrictions from the application named by the copy's OriginalExternalId, which comes
    /// from the clone. Nothing is copied when that id is empty or does not resolve to an internal
    /// id.
    /// </summary>
    private async Task DuplicateRestrictionsAsync(Application app)
    {
        if (app.OriginalExternalId.HasValue)
        {
            var originalInternalId = await _appRepo
                .GetAppInternalIdOrNullAsync(app.OriginalExternalId.Value);

            if (originalInternalId.HasValue)
            {
                var originalRestrictions = await _db.Restrictions
                    .AsNoTracking()
                    .Where(x => x.ApplicationId == originalInternalId.Value)
                    .ToListAsync();

                foreach (var originalRestriction in originalRestrictions)
                {
                    Restriction duplicatedRestriction = originalRestriction.Clone();
                    duplicatedRestriction.Application = app;
                    _db.Restrictions.Add(duplicatedRestriction);
                }
            }
        }
    }

    private async Task DuplicateModelRelationshipsAsync(Application app, Dictionary<int, DataSetField> newFieldIds, Guid sourceApplicationId)
    {
        // Relationships are read from the source application, resolved from its external id.
        var appInternalId = await _appRepo.GetAppInternalIdAsync(sourceApplicationId);

        var clonedModelRelationships =
            (await _db.ModelRelationshipsBase.AsNoTracking()
                .Where(x => x.ApplicationId == appInternalId).ToListAsync())
            .ConvertAll(model => model.Clone());

        foreach (var clonedModelRelationship in clonedModelRelationships)
        {
            // Each side is remapped only when its field id is in the map. For example, with the
            // map 12→45, LeftFieldId 12 becomes 45, while RightFieldId 13 is not in the map and
            // stays 13.
            if (newFieldIds.Count > 0)
            {
                if (newFieldIds.TryGetValue(clonedModelRelationship.LeftFieldId, out var leftDataSetField))
                {
                    clonedModelRelationship.LeftFieldId = leftDataSetField.Id;
                    clonedModelRelationship.LeftField = leftDataSetField;
                }

                if (newFieldIds.TryGetValue(clonedModelRelationship.RightFieldId, out var rightDataSetField))
                {
                    clonedModelRelationship.RightFieldId = rightDataSetField.Id;
                    clonedModelRelationship.RightField = rightDataSetField;
                }
            }

            // Each cloned relationship is moved to the new application whether or not its fields
            // were remapped.
            clonedModelRelationship.ApplicationId = app.Id;
            clonedModelRelationship.Application = app;

            _db.Add(clonedModelRelationship);
        }
    }
}
