/*
 * Creates, changes and refreshes calendar data sets, whose rows come from a date-range query
 * template chosen by the source or warehouse type. The range is either given directly or taken
 * from the smallest and largest values of an existing field. GetDataSetParametersForCalendarAsync
 * builds the stored parameters, and GetGenerateCalendarQueryResultAsync runs the stored query. The
 * query result supplies the data set's fields and, when the warehouse is used, the rows written
 * into the warehouse table. The public CreateCalendarAsync runs the inner one inside a
 * transaction, ChangeCalendarAsync rebuilds and merges everything by name, and
 * RefreshCalendarsAsync re-reads field limits and rewrites the stored dates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.ViewModels.DataSet;
using System.Linq;
using System.Security.Claims;

namespace ZaldeTec.Services;

public sealed class CalendarDataSetsService : ICalendarDataSetsService
{
    /// <summary>
    /// Shared by every method; helpers only add, change or remove tracked entities, and the
    /// callers' SaveChangesAsync calls decide when those changes are persisted.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    private readonly IDataHandlersService _dataHandlersService;

    private readonly IQueryDataService _queryDataService;

    private readonly IDwhService _dwhService;

    private readonly IResourceService _resourceService;

    private readonly IStorableMetaInformationService<DataSetMetaInformationDTO> _dataSetMetaInformationService;

    private readonly IModifyExpressionService _modifyExpressionService;

    private readonly IDashboardItemFieldService _dashboardItemFieldService;

    private readonly IUsersService _usersService;

    private readonly IAuditService _auditService;

    /// <summary>
    /// Must be initialized for an application before its DataSourceId is read, as the create and
    /// change paths do; RefreshCalendarAsync reads its DataSetFields to tell whether a source field
    /// is still known.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;

    private readonly IResourceMediator _resourceMediator;

    private readonly IPublisherFactory _publisherFactory;

    /// <summary>
    /// Holds the options value read once in the constructor; its warehouse schema name is what
    /// calendars stored in the warehouse record as DwhSchema.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;

    private readonly ILogger<CalendarDataSetsService> _logger;

    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;

    private readonly IDwhSchemasProvider _dwhSchemasProvider;

    private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;

    public CalendarDataSetsService(
        ZaldeTecDatabaseContext db,
        IDataHandlersService dataHandlersService,
        IQueryDataService queryDataService,
        IDwhService dwhService,
        IResourceService resourceService,
        IStorableMetaInformationService<DataSetMetaInformationDTO> dataSetMetaInformationService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IUsersService usersService,
        IAuditService auditService,
        IApplicationDataContainer applicationDataContainer,
        IResourceMediator resourceMediator,
        IPublisherFactory publisherFactory,
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<CalendarDataSetsService> logger,
        IStringLocalizer<SharedResource> localizer,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer,
        IDwhSchemasProvider dwhSchemasProvider,
        IDataTransferJobsInfosService dataTransferJobsInfosService
    )
    {
        _db = db;
        _dataHandlersService = dataHandlersService;
        _queryDataService = queryDataService;
        _dwhService = dwhService;
        _resourceService = resourceService;
        _dataSetMetaInformationService = dataSetMetaInformationService;
        _modifyExpressionService = modifyExpressionService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _usersService = usersService;
        _auditService = auditService;
        _applicationDataContainer = applicationDataContainer;
        _resourceMediator = resourceMediator;
        _publisherFactory = publisherFactory;
        // Options are unwrapped here, so later changes to the registered options are not seen by
        // this instance.
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _localizer = localizer;
        _dataSetLocalizer = dataSetLocalizer;
        _dwhSchemasProvider = dwhSchemasProvider;
        _dataTransferJobsInfosService = dataTransferJobsInfosService;
    }

    /// <summary>
    /// Builds every parameter stored with a calendar: FieldId (field calendars only), MinDate,
    /// MaxDate, QueryString, plus DwhSchema and OriginalQueryString when the warehouse is used. The
    /// data set must already be saved, because it is loaded by dataSetId to decide the template and
    /// the warehouse branch. Required inputs that are missing throw ArgumentNullException, which
    /// both callers turn into a "parameter is required" result.
    /// </summary>
    private async Task<List<DataSetParameter>> GetDataSetParametersForCalendarAsync(
        CalendarViewModel calendarInput,
        DataSource dataSource,
        int dataSetId
    )
    {

        // Parsing ignores case, so "field" and "Field" both give CalendarType.Field; a null or
        // unrecognised Type falls back to a manual calendar.
        if (
            calendarInput.Type is null
            || !Enum.TryParse(calendarInput.Type, ignoreCase: true, out CalendarType calendarType)
        )
        {
            calendarType = CalendarType.Manual; // default value
        }

        var dataSetParameters = new List<DataSetParameter>();

        string minDate, maxDate;

        if (calendarType == CalendarType.Field)
        {
            // The exception's ParamName is the JSON property name rather than the C# name, and
            // callers put that ParamName into the error they return.
            ArgumentNullException.ThrowIfNull(
                calendarInput.FieldId,
                NamingHelper.GetJsonPropertyName(calendarInput, nameof(CalendarViewModel.FieldId))
            );

            // Storing FieldId lets a later refresh find the source field again and recompute the
            // range from it.
            dataSetParameters.Add(new DataSetParameter { Name = nameof(CalendarViewModel.FieldId), Value = calendarInput.FieldId.ToString() });

            // The range becomes the earliest and latest non-empty date present in the field's
            // values.
            DateLimitsViewModel dateLimits = await GetDateLimitsForFieldAsync(calendarInput.FieldId.Value);

            minDate = dateLimits.Dates.Min;
            maxDate = dateLimits.Dates.Max;
        }
        else
        {
            ArgumentNullException.ThrowIfNull(
                calendarInput.MinDate,
                NamingHelper.GetJsonPropertyName(
                    calendarInput,
                    nameof(CalendarViewModel.MinDate)
                )
            );

            ArgumentNullException.ThrowIfNull(
                calendarInput.MaxDate,
                NamingHelper.GetJsonPropertyName(
                    calendarInput,
                    nameof(CalendarViewModel.MaxDate)
                )
            );

            // A manual calendar takes its range from the input; both values are converted to date
            // strings so MinDate and MaxDate are stored in one form for both kinds of calendar.
            minDate = GlobalizationHelper.ToISODate(calendarInput.MinDate.Value);
            maxDate = GlobalizationHelper.ToISODate(calendarInput.MaxDate.Value);
        }

        // RefreshCalendarAsync looks these two names up with Single, so each must appear exactly
        // once in the stored set.
        dataSetParameters.Add(new DataSetParameter { Name = "MinDate", Value = minDate });
        dataSetParameters.Add(new DataSetParameter { Name = "MaxDate", Value = maxDate });

        string queryString;

        DataSet dataset = await _db.DataSets.FindAsync([dataSetId]);

        // The source's own SQL dialect is used only when both the data source is direct and the
        // data set is marked direct; otherwise the template is chosen by the warehouse type.
        if (dataSource.Category == DataSourceCategory.Direct && dataset.IsDirect)
        {

            // Only ClickHouse, SQL Server and PostgreSQL sources have a template; any other type
            // throws NotImplementedException, which the public callers report as an error.
            queryString = dataSource.DataSourceType switch {

                DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,
                DataSourceType.MsSqlServer => FileResources.msSqlServerGenerateCalendarQuery,
                DataSourceType.Postgres => FileResources.postgresGenerateCalendarQuery,

                var type => throw new NotImplementedException($"Calendar creation request cannot be received for the direct data source type {type}")
            };
        }
        else
        {
            // The warehouse path supports only PostgreSQL and ClickHouse templates.
            DataSourceType dataWarehouseType = (await _dwhService.GetDwhReadAndWriteAsync()).DataSourceType;

            queryString = dataWarehouseType switch {
                DataSourceType.Postgres => FileResources.postgresGenerateCalendarQuery,
                DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,

                var type => throw new NotImplementedException($"Calendar creation request cannot be received for data warehouse with type not {DataSourceType.Clickhouse} or {DataSourceType.Postgres}")
            };
        }

        string generateCalendarSelectQuery;

        // Under the warehouse, the generating query and the query that reads the data set are
        // different texts, so both are stored.
        if (_dwhService.UseDwh(dataset))
        {
            IDataWarehouse dataWarehouse = _dataHandlersService.GetCastedDataWarehouseHandler(dataSource);

            var dataWarehouseSchemaName = _databaseSettings.DataWarehouse.Sources.All.SchemaName;

            // The startDate and endDate placeholders are filled with the resolved dates before the
            // query text is stored, so the stored query already holds concrete dates.
            queryString = dataWarehouse.SubstituteParameterValueInQuery(queryString, "startDate", minDate, true);
            queryString = dataWarehouse.SubstituteParameterValueInQuery(queryString, "endDate", maxDate, true);

            // QueryString becomes the warehouse base query over this data set's stored table,
            // while the filled generating query is kept as OriginalQueryString;
            // GetGenerateCalendarQueryResultAsync and RefreshCalendarAsync use OriginalQueryString
            // to produce rows in this case.
            generateCalendarSelectQuery = dataWarehouse
                .ConstructDataWarehouseBaseQuery(dataWarehouseSchemaName, dataset)
                .ToString();

            // ChangeCalendarAsync reads DwhSchema back from this list to know where to write the
            // regenerated rows.
            dataSetParameters.Add(
                new DataSetParameter
                {
                    Name = "DwhSchema",
                    Value = dataWarehouseSchemaName
                }
            );

            dataSetParameters.Add(
                new DataSetParameter
                {
                    Name = "OriginalQueryString",
                    Value = queryString
                }
            );

        }
        else
        {
            // Without the warehouse the handler is picked by the source type, and the filled
            // generating query is itself the query stored for the data set.
            IDatabaseSource databaseSource = _dataHandlersService.GetDatabaseSourceHandler(dataSource.DataSourceType);

            queryString = databaseSource.SubstituteParameterValueInQuery(queryString, "startDate", minDate, true);
            queryString = databaseSource.SubstituteParameterValueInQuery(queryString, "endDate", maxDate, true);

            generateCalendarSelectQuery = queryString;
        }

        dataSetParameters.Add(new DataSetParameter { Name = "QueryString", Value = generateCalendarSelectQuery });

        // Every parameter is tied to the data set here, so callers can attach the list or merge it
        // by name without setting the owner again.
        dataSetParameters.ForEach(p => p.EtlTableId = dataSetId);

        return dataSetParameters;
    }

    /// <summary>
    /// Reads the distinct values of a field, drops null and empty ones, and keeps only the part
    /// before 'T'; for example "2023-05-01T10:00:00" becomes "2023-05-01". Min and Max then compare
    /// these strings, which for year-month-day dates matches calendar order. If no value is left,
    /// both Min and Max are null, since Enumerable.Min and Max return null for an empty sequence of
    /// strings.
    /// </summary>
    public async Task<DateLimitsViewModel> GetDateLimitsForFieldAsync(
        int fieldId,
        CancellationToken cToken = default
    )
    {
        string[] minAndMaxDates = (await _queryDataService.GetDistinctTableValuesByFieldId(fieldId, cToken))
            .Where(val => !string.IsNullOrEmpty(val))
            .Select(val => val.Split('T')[0]) // Discard time zone mark. Only ISO format date is required
            .ToArray();

        return new DateLimitsViewModel
        {
            Dates = new Dates
            {
                Min = minAndMaxDates.Min(),
                Max = minAndMaxDates.Max()
            }
        };
    }

    /// <summary>
    /// Runs a calendar's generating query against the application's data source and returns the
    /// columns and rows it produces.
    /// </summary>
    private Task<QueryResult> GetGenerateCalendarQueryResultAsync(
        DataSource appDatasource,
        DataSet calendarDataset,
        IEnumerable<DataSetParameter> datasetParameters
    )
    {
        ArgumentNullException.ThrowIfNull(appDatasource, nameof(appDatasource));
        ArgumentNullException.ThrowIfNull(calendarDataset, nameof(calendarDataset));
        ArgumentNullException.ThrowIfNull(datasetParameters, nameof(datasetParameters));

        // Under the warehouse, QueryString reads the warehouse table that this result is used to
        // fill, so the generating query kept as OriginalQueryString is run instead.
        string queryStringParamName = _dwhService.UseDwh(calendarDataset) ? "OriginalQueryString" : "QueryString";
        // Single throws if the chosen parameter is missing or duplicated, so the list must come
        // from GetDataSetParametersForCalendarAsync or an equivalent stored set.
        string query = datasetParameters.Single(p => p.Name == queryStringParamName).Value;

        // The handler comes from the data set rather than the data source, so it follows the same
        // direct or warehouse choice the data set was built with.
        AbstractDatabaseHandler dataSourceHandler = _dataHandlersService.GetDatabaseHandler(calendarDataset);

        return _queryDataService.GetDataSourceQueryResultAsync(appDatasource,
            new QueryBuilder(dataSourceHandler, query)
        );
    }

    /// <summary>
    /// Refreshes stored data sets of type DataSet: all of them when dataSetIds is null, otherwise
    /// only the listed ids. DataSource and Parameters are loaded eagerly because
    /// RefreshCalendarAsync reads both. Each data set must carry the query parameter that
    /// RefreshCalendarAsync looks up with Single.
    /// </summary>
    public async Task RefreshCalendarsAsync(IEnumerable<int>? dataSetIds = null,
        bool saveToDb = false,
        bool ignoreExceptions = false,
        CancellationToken cToken = default
    )
    {
        IQueryable<DataSet> dataSetsQuery = _db
                                                .DataSets
                                                .Include(d => d.DataSource)
                                                .Include(d => d.Parameters)
                                                .Where(d => d.Type == EtlTableType.DataSet);

        if (dataSetIds is not null)
        {
            // An empty id list matches no data set, so nothing is refreshed; this differs from
            // passing null.
            dataSetsQuery = dataSetsQuery.Where(c => dataSetIds.Contains(c.Id));
        }

        DataSet[] dataSets = await dataSetsQuery.ToArrayAsync(cToken);

        // Data sets are refreshed one at a time in load order and share one context, so changes
        // saved for one remain if a later one fails.
        foreach (DataSet dataSet in dataSets)
        {
            try
            {
                await RefreshCalendarAsync(dataSet, saveToDb, cToken);
            }
            catch
            {
                // With ignoreExceptions a failing data set is skipped and the loop goes on;
                // otherwise the first failure is rethrown and the remaining data sets are not
                // refreshed.
                if (!ignoreExceptions)
                {
                    throw;
                }
            }
        }
    }

    public async Task RefreshCalendarAsync(int calendarId,
        bool saveToDb = false,
        CancellationToken cToken = default
    )
    {
        // SingleAsync throws when no DataSet-type entry has this id, rather than returning null.
        DataSet calendar = await _db
                               .DataSets
                               .Include(d => d.DataSource)
                               .Include(d => d.Parameters)
                               .SingleAsync(d => d.Id == calendarId &&
                                                 d.Type == EtlTableType.DataSet,
                                            cToken
                    );

        await RefreshCalendarAsync(calendar, saveToDb, cToken);
    }

    /// <summary>
    /// Re-derives the date range of a field calendar and, when the warehouse is used, rebuilds the
    /// stored rows. Rows are rebuilt when the caller asks for it or when the range has changed,
    /// since a changed range forces saveToDb. Manual calendars keep their dates and are rebuilt
    /// only on request.
    /// </summary>
    private async Task RefreshCalendarAsync(
        DataSet calendar,
        bool saveToDb,
        CancellationToken cToken = default
    )
    {
        DataSource calendarDataSource = calendar.DataSource;

        // The same rule as in GetGenerateCalendarQueryResultAsync picks which stored query is
        // regenerated and edited.
        string queryStringParamName = _dwhService.UseDwh(calendar) ? "OriginalQueryString" : "QueryString";

        DataSetParameter queryStringParam =
            calendar.Parameters.Single(p => p.Name == queryStringParamName);

        string queryString = queryStringParam.Value;

        DataSetParameter? fieldIdParam =
            calendar.Parameters.SingleOrDefault(p => p.Name == nameof(CalendarViewModel.FieldId));

        // The stored FieldId is compared as text against the known field ids; a field that is no
        // longer listed leaves the stored range untouched.
        if (fieldIdParam is not null
            && _applicationDataContainer.DataSetFields.Any(x => x.Id.ToString() == fieldIdParam.Value)
        )
        {
            DateLimitsViewModel dateLimits = await GetDateLimitsForFieldAsync(int.Parse(fieldIdParam.Value), cToken);

            string minDateFromField = dateLimits.Dates.Min;
            string maxDateFromField = dateLimits.Dates.Max;

            DataSetParameter minDateParam = calendar.Parameters.Single(p => p.Name == "MinDate");
            DataSetParameter maxDateParam = calendar.Parameters.Single(p => p.Name == "MaxDate");

            // Example: stored MinDate "2023-01-01" while the field's earliest value is now
            // "2022-06-15"; the values differ, so the query and both date parameters are updated.
            if (minDateFromField != minDateParam.Value || maxDateFromField != maxDateParam.Value)
            {
                // A changed range always rebuilds the warehouse rows, even when the caller passed
                // saveToDb false.
                saveToDb = true;

                // Replace swaps every occurrence of each old date string in the stored query text
                // with the new one.
                queryString = queryStringParam.Value
                    .Replace(minDateParam.Value, minDateFromField)
                    .Replace(maxDateParam.Value, maxDateFromField);

                minDateParam.Value = minDateFromField;
                maxDateParam.Value = maxDateFromField;

                queryStringParam.Value = queryString;

                // The new parameter values are saved at once, before the warehouse reload starts.
                await _db.SaveChangesAsync(cToken);
            }
        }

        if (_dwhService.UseDwh(calendar) && saveToDb)
        {
            IDataWarehouse dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(calendar);

            string databaseName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(calendar.Id, cToken);
            string tableName = DwhTableNameHelper.GetEtlTableName(calendar);

            // The warehouse handler runs the generating query itself, here with no ETL id.
            QueryResult queryResult =
                await dataWarehouseHandler.GetDataWarehouseQueryResult(
                    new QueryBuilder(dataWarehouseHandler, queryString),
                    etlId: null,
                    onlyProcessBuilding: true,
                    cToken);

            // Rows go to the schema the provider reports for this data set and to the table name
            // derived from it, the same target CreateCalendarAsync writes to.
            await dataWarehouseHandler.SaveQueryResultToDbAsync(queryResult,
                databaseName,
                tableName,
                cToken
            );

            // Meta information is saved only after the rows are written.
            await _dataSetMetaInformationService.SaveMetaInformationAsync(calendar.Id, cToken);
        }
    }

    /// <summary>
    /// Checks the application and the caller's right to create data sets, then creates the calendar
    /// inside a database transaction. Each known exception rolls the transaction back, writes a
    /// failed audit record and returns a localized error result. On success it returns the new data
    /// set id.
    /// </summary>
    public async Task<IOperationResult<int>> CreateCalendarAsync(
        CalendarViewModel calendarInput,
        ClaimsPrincipal user,
        CancellationToken cToken)
    {
        Application? app = await _db.Applications.SingleOrDefaultAsync(
            a => a.ExternalId == calendarInput.ApplicationId,
            cToken);

        if (app is null)
        {
            // A missing application is reported before the calendar name can be built, so the
            // audit record has no name and id 0.
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                null,
                0,
                AuditConstants.OR_Failed,
                "Application is not found");

            return OperationResult.Error<int>(
                new Exception(_localizer["ApplicationIsNotFound"]));
        }

        // The full name built from app.Id and the requested name is the one checked for uniqueness
        // and stored.
        var calendarName = NamingHelper.GetFullCalendarName(app.Id, calendarInput.Name);

        string userId = await _usersService.GetUserIdByName(user.Identity.Name);

        // Access is checked before the transaction begins, so a denied caller causes no database
        // writes.
        if (!await _resourceService.IsResourceCreationAccessible(user, ResourceType.DataSet, cToken))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                AuditConstants.ER_AccessDenied);

            return OperationResult.AccessDenied<int>(0);
        }

        using IDbContextTransaction transaction = await _db.Database.BeginTransactionAsync(cToken);

        try
        {
            // The inner method throws typed exceptions for a duplicate name, a missing
            // application, a missing data source or duplicate field aliases; the catch blocks
            // below map them to results.
            DataSet dataSet = await CreateCalendarAsync(calendarInput, calendarName, userId, cToken);

            // This save persists the application links the inner method adds at its end without
            // saving.
            await _db.SaveChangesAsync(cToken);

            // Copying earlier transfer information is optional: an error here is only logged and
            // the calendar is still committed.
            IOperationResult copyResult =
                await CopyLastSuccessDataTransferInfoAsync(calendarInput, dataSet.Id, cToken);

            if (copyResult.Status == StatusOperation.Error)
                _logger.LogError(copyResult.Exception, copyResult.Exception.Message);

            // The transaction commits before the success audit record is written.
            await transaction.CommitAsync(cToken);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                dataSet.Name,
                dataSet.Id,
                AuditConstants.OR_Success,
                "Calendar was created");

            return OperationResult.Success(dataSet.Id);
        }
        catch (DataSetWithSameNameAlreadyExistsException exception)
        {
            // Each handled case rolls back first, so the data set rows saved inside the inner
            // method are discarded.
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                "DataSet with same name already exists");

            return OperationResult.Error<int>(
                new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
        }
        catch (ApplicationNotFoundException exception)
        {
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                "Application is not found");

            return OperationResult.Error<int>(
                new Exception(_localizer["ApplicationIsNotFound"]));
        }
        catch (DataSourceNotFoundException exception)
        {
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                "Data connection is not found");

            return OperationResult.Error<int>(
                new Exception(_localizer["DataSourceIsNotFound"]));
        }
        catch (FieldAliasNotUniqueException exception)
        {
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                "Fields alias must be unique");

            return OperationResult.Error<int>(
                new Exception(_localizer["FieldsAliasMustBeUnique"]));
        }
        catch (ArgumentNullException exception)
        {
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                $"Parameter '{exception.ParamName}' is required");

            // ParamName is the JSON property name given by GetDataSetParametersForCalendarAsync,
            // and it is passed into the localized message.
            return OperationResult.Error<int>(new Exception(_localizer["ParameterIsRequired", exception.ParamName]));
        }
        catch(TokenMissingException)
        {
            // A missing token is rethrown as is, without a rollback call or an audit record; the
            // using declaration still disposes the transaction.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including a query that cannot run, is rolled back and returned
            // with its own message.
            await transaction.RollbackAsync(cToken);
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                AuditConstants.ET_DataSet,
                calendarName,
                0,
                AuditConstants.OR_Failed,
                exception.Message);
            return OperationResult.Error<int>(exception);
        }
    }

    /// <summary>
    /// Builds and saves a calendar data set without its own transaction, so the caller decides
    /// whether the saves below are kept. It saves the data set, derives parameters and fields from
    /// the generating query, fills the warehouse when used, and adds application links that the
    /// caller saves. Failures are signalled by typed exceptions, not by a result.
    /// </summary>
    public async Task<DataSet> CreateCalendarAsync(
      CalendarViewModel calendarInput,
      string calendarName,
      string userId,
      CancellationToken cToken)
    {
        // Names are unique across all data sets, not only within the application.
        if (await _db.DataSets.AnyAsync(s => s.Name == calendarName, cToken))
        {
            throw new DataSetWithSameNameAlreadyExistsException(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]);
        }

        Application? app = await _db.Applications.SingleOrDefaultAsync(
            a => a.ExternalId == calendarInput.ApplicationId,
            cToken);

        if (app is null)
        {
            throw new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"]);
        }

        // The container must be initialized for this application before its DataSourceId is read.
        await _applicationDataContainer.InitializeAsync(app.Id, cToken);

        DataSource? appDataSource = await DataSourceHelper.GetDataSourceByIdAsync(_db, _applicationDataContainer.DataSourceId, cToken);

        if (appDataSource is null)
        {
            throw new DataSourceNotFoundException(_localizer["DataSourceIsNotFound"]);
        }

        // IsDirect is true only when the source is not a file and the application has no linked
        // non-direct data set; for example, one existing non-direct data set in the application
        // makes the new calendar non-direct too.
        var dataSet = new DataSet
        {
            Name = calendarName,
            DataSourceId = appDataSource.Id,
            OwnerId = userId,
            Type = EtlTableType.DataSet,
            IsDirect = appDataSource.Category != DataSourceCategory.File
                       && !await _db.ApplicationDataSets.AnyAsync(ads => ads.ApplicationId == app.Id && !ads.DataSet.IsDirect, cToken),
        };

        _db.Add(dataSet);

        // This save assigns dataSet.Id, which the parameter builder needs to load the data set and
        // to set each parameter's owner.
        await _db.SaveChangesAsync(cToken);

        await _resourceMediator.Notify(dataSet, ChangeType.Create);

        List<DataSetParameter> dataSetParameters =
            await GetDataSetParametersForCalendarAsync(calendarInput,
                appDataSource,
                dataSet.Id
            );

        // The generating query runs before fields are known; its columns become the data set's
        // fields.
        QueryResult queryResult =
            await GetGenerateCalendarQueryResultAsync(appDataSource, dataSet, dataSetParameters);

        List<DataSetField> dataSetFields = GetDataSetFieldsFromQueryResult(queryResult);

        var dataSetFieldsAliases = dataSetFields.Select(f => f.ColumnAlias).ToArray();

        // Example: aliases Date, Year, Date give 3 fields but 2 distinct aliases, so creation
        // fails.
        if (dataSetFields.Count != dataSetFieldsAliases.Distinct().Count())
        {
            throw new FieldAliasNotUniqueException(_localizer["FieldsAliasMustBeUnique"]);
        }

        dataSet.Parameters = dataSetParameters;
        dataSet.Fields = dataSetFields;
        // Parameters and fields are saved together, after the alias check.
        await _db.SaveChangesAsync(cToken);

        // With the warehouse, the rows already produced are written straight into the data set's
        // table, so the query is not run a second time.
        if (_dwhService.UseDwh(dataSet))
        {
            IDataWarehouse dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(dataSet);

            string db = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
            string tableName = DwhTableNameHelper.GetEtlTableName(dataSet);

            await dataWarehouseHandler.SaveQueryResultToDbAsync(
                queryResult, db, tableName, cToken
            );

            await _dataSetMetaInformationService.SaveMetaInformationAsync(
                dataSet.Id, cToken
            );
        }

        // These links are only added here; the public CreateCalendarAsync saves them.
        var appDataSet = new ApplicationDataSet
        {
            ApplicationId = app.Id,
            DataSetId = dataSet.Id
        };

        _db.Add(appDataSet);

        // A link to the data source is added only when the application does not already have one,
        // so repeated calendars do not create duplicate link rows.
        if (!await _db.ApplicationDataSources.AnyAsync(
                ads => ads.ApplicationId == app.Id
                    && ads.DataSourceId == appDataSource.Id,
                    cToken))
        {
            var appDataSource2 = new ApplicationDataSource
            {
                ApplicationId = app.Id,
                DataSourceId = appDataSource.Id
            };

            _db.Add(appDataSource2);
        }

        return dataSet;
    }

    /// <summary>
    /// Changes an existing calendar without a transaction, returning an error result for each known
    /// failure instead of throwing. It checks the application, update access, existence and name
    /// conflicts, rebuilds parameters, regenerates rows, and with the warehouse replaces the stored
    /// table. It then merges fields and parameters by name and saves everything in one final call.
    /// </summary>
    public async Task<IOperationResult> ChangeCalendarAsync(
       CalendarViewModel calendarInput,
       ClaimsPrincipal user,
       int calendarId,
       CancellationToken cToken)
    {
        Application? app = await _db.Applications.SingleOrDefaultAsync(
            a => a.ExternalId == calendarInput.ApplicationId,
            cToken);

        if (app is null)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                null,
                calendarId,
                AuditConstants.OR_Failed,
                "Application is not found");

            return OperationResult.Error(new Exception(_localizer["ApplicationIsNotFound"]));
        }

        var calendarName = NamingHelper.GetFullCalendarName(app.Id, calendarInput.Name);

        if (!await _resourceService
                 .IsResourceAccessible(
                 user,
                 ResourceType.DataSet,
                 calendarId.ToString(),
                 ZaldeTecOperations.Update,
                 false,
                 cToken))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Failed,
                AuditConstants.ER_AccessDenied);
            return OperationResult.AccessDenied();
        }

        DataSet? calendar = await _db.DataSets
            .Include(i => i.DataSource)
            .SingleOrDefaultAsync(s => s.Id == calendarId, cToken);

        if (calendar is null)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Failed,
                "DataSet is not found");
            return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"]));
        }

        // The name is checked only when it changes, so keeping the current name never conflicts
        // with the calendar itself.
        if (calendar.Name != calendarName && await _db.DataSets.AnyAsync(s => s.Name == calendarName, cToken))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Failed,
                "DataSet with same name already exists");
            return OperationResult.Error(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
        }

        await _applicationDataContainer.InitializeAsync(app.Id, cToken);

        DataSource? appDataSource = await DataSourceHelper.GetDataSourceByIdAsync(_db, _applicationDataContainer.DataSourceId, cToken);

        List<DataSetParameter> dataSetParameters;

        // Only parameter building is guarded here; failures later in this method propagate to the
        // caller.
        try
        {
            dataSetParameters =
                await GetDataSetParametersForCalendarAsync(calendarInput,
                    appDataSource,
                    calendar.Id
                );
        }
        catch (ArgumentNullException ane)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Failed,
                $"Parameter '{ane.ParamName}' is required");
            return OperationResult.Error(new Exception(_localizer["ParameterIsRequired", ane.ParamName]));
        }
        catch(TokenMissingException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Failed,
                ex.Message);
            return OperationResult.Error(ex);
        }

        QueryResult queryResult =
            await GetGenerateCalendarQueryResultAsync(appDataSource, calendar, dataSetParameters);

        if (_dwhService.UseDwh(calendar))
        {
            // Subscribers are told when the old storage is about to be removed and when loading
            // has completed, so related shadow data can be kept in step.
            IPublisher publisher = _publisherFactory.CreatePublisher();
            var storableHandlerService = _dataHandlersService.GetDefaultStorableHandler();

            publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db, storableHandlerService, _logger));
            publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, storableHandlerService, _logger));

            var dataSetLoadingMessage =
                new DataSetLoadingMessage(calendar.Id, DataSetLoadingEventStage.DeletingPrevious);
            await publisher.NotifySubscribersAsync(dataSetLoadingMessage, cToken);

            string etlTableName = DwhTableNameHelper.GetEtlTableName(calendar);

            var calendarDataWarehouse = _dataHandlersService.GetDataWarehouseHandler(calendar);

            // Existing stored rows are removed before the new result is written, so the table
            // holds only rows from the new range.
            await storableHandlerService.DeleteDataWarehouseEtlTableStorageAsync(calendar, cToken);

            /*Refresh data in table for EtlTable Dwh*/
            string dwhSchemaName = dataSetParameters.First(p => p.Name == "DwhSchema").Value;

            // DwhSchema is present because the parameter builder adds it whenever the warehouse is
            // used for this data set.
            await calendarDataWarehouse.SaveQueryResultToDbAsync(queryResult,
                dwhSchemaName,
                etlTableName,
                cToken
            );

            await _dataSetMetaInformationService.SaveMetaInformationAsync(
                calendar.Id, cToken
            );

            // The record is copied with only its stage changed, so both notifications carry the
            // same data set id.
            dataSetLoadingMessage =
                dataSetLoadingMessage with { LoadingStage = DataSetLoadingEventStage.Completed };
            await publisher.NotifySubscribersAsync(dataSetLoadingMessage, cToken);
        }

        List<DataSetField> dataSetFields = GetDataSetFieldsFromQueryResult(queryResult);

        // The old name is read before the rename below, so formulas that refer to the previous
        // name and aliases can be rewritten.
        await UpdateDataSetFieldsAsync(calendar.Id, dataSetFields, calendar.Name, calendarName);

        string userId = await _usersService.GetUserIdByName(user.Identity.Name);

        calendar.Name = calendarName;
        // The calendar is moved to the application's current data source.
        calendar.DataSourceId = appDataSource.Id;
        calendar.DateModified = DateTime.UtcNow;
        calendar.ModifiedBy = userId;
        _db.Update(calendar);

        await _resourceMediator.Notify(calendar, ChangeType.Update);

        // Parameters are merged by name, so names no longer produced are removed.
        await UpdateDataSetParametersAsync(calendar.Id, dataSetParameters);

        var dataSetFieldsAliases = dataSetFields.Select(f => f.ColumnAlias).ToArray();

        // Returning here skips the SaveChangesAsync below, so the tracked field, name and
        // parameter changes are not saved by this call.
        if (dataSetFields.Count != dataSetFieldsAliases.Distinct().Count())
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendar.Id,
                AuditConstants.OR_Failed,
                "Fields alias must be unique");
            return OperationResult.Error(new Exception(_localizer["FieldsAliasMustBeUnique"]));
        }

        await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                AuditConstants.ET_DataSet,
                calendarName,
                calendarId,
                AuditConstants.OR_Success,
                "Calendar was updated");


        // One save persists the field merge, the rename and the parameter merge together.
        await _db.SaveChangesAsync(cToken);
        return OperationResult.Success();
    }

    /// <summary>
    /// Merges the fields produced by the query into the stored fields of a data set, matched by
    /// exact, case-sensitive column name. Example: stored Date and Month with new Date and Week
    /// removes Month, updates Date and adds Week. Changes are only tracked; the caller saves them.
    /// </summary>
    private async Task UpdateDataSetFieldsAsync(
        int dataSetId,
        IEnumerable<DataSetField> dataSetFields,
        string oldDataSetName,
        string newDataSetName
    )
    {
        DataSetField[] existingDataSetFields = await _db.DataSetFields
                                                        .Where(f => f.EtlTableId == dataSetId)
                                                        .ToArrayAsync();

        // An existing field is deleted when none of the new fields has its column name.
        foreach (DataSetField deletedField in existingDataSetFields
                                                .Where(existingField =>
                                                    dataSetFields.All(newField =>
                                                        newField.ColumnName != existingField.ColumnName)))
        {
            _db.Remove(deletedField);
        }

        foreach (DataSetField newField in dataSetFields)
        {
            DataSetField? existingField =
                existingDataSetFields.FirstOrDefault(f => string.Equals(f.ColumnName, newField.ColumnName));

            if (existingField is not null)
            {
                // Expressions that use the old alias and data set name are rewritten before the
                // alias is overwritten below, since both the old and new values are needed.
                await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(
                    existingField.ColumnAlias,
                    newField.ColumnAlias,
                    oldDataSetName, newDataSetName,
                    existingField.Id);

                // Dashboard items bound to the existing field are given the id of the matching new
                // field.
                await _dashboardItemFieldService.UpdateDataSetFieldIdAsync(existingField.Id, newField.Id);

                existingField.ColumnAlias = newField.ColumnAlias;
                existingField.ColumnName = newField.ColumnName;
                existingField.FieldType = newField.FieldType;
                existingField.DataType = newField.DataType;
                // The existing row is kept and updated in place, so its id stays the same.
                _db.Update(existingField);
            }
            else
            {
                // A column that did not exist before becomes a new field owned by this data set.
                _db.DataSetFields.Add(
                    new DataSetField
                    {
                        EtlTableId = dataSetId,
                        ColumnName = newField.ColumnName,
                        ColumnAlias = newField.ColumnAlias,
                        FieldType = newField.FieldType,
                        DataType = newField.DataType
                    }
                );
            }
        }
    }

    /// <summary>
    /// Merges new parameters into the stored ones by name: matching values are overwritten, new
    /// names are added and names that are absent are removed. Example: changing a field calendar to
    /// a manual one drops FieldId, so later refreshes no longer recompute its range.
    /// SingleOrDefault throws if a name appears twice on either side.
    /// </summary>
    private async Task UpdateDataSetParametersAsync(
        int dataSetId,
        IEnumerable<DataSetParameter> dataSetParameters
    )
    {
        DataSetParameter[] existingParams = await _db.DataSetParameters
                                                     .Where(p => p.EtlTableId == dataSetId)
                                                     .ToArrayAsync();

        foreach (DataSetParameter newParam in dataSetParameters)
        {
            DataSetParameter? existingParam =
                existingParams.SingleOrDefault(p => p.Name == newParam.Name);

            if (existingParam is null)
            {
                // New parameters are added as given; their owner id was already set by
                // GetDataSetParametersForCalendarAsync.
                _db.DataSetParameters.Add(newParam);
            }
            else
            {
                existingParam.Value = newParam.Value;
                _db.Update(existingParam);
            }
        }

        foreach (DataSetParameter existingParam in existingParams)
        {
            if (dataSetParameters.SingleOrDefault(p => p.Name == existingParam.Name) is null)
            {
                _db.DataSetParameters.Remove(existingParam);
            }
        }
    }

    /// <summary>
    /// Copies column name, alias, field type and data type of each result column into a new,
    /// unsaved field with no owner set.
    /// </summary>
    private List<DataSetField> GetDataSetFieldsFromQueryResult(QueryResult queryResult) =>
        queryResult.QueryData.FieldData.Select(d => new DataSetField
                {
                    ColumnName = d.ColumnName,
                    ColumnAlias = d.ColumnAlias,
                    FieldType = d.FieldType,
                    DataType = d.DataType
                })
                .ToList();

    /// <summary>
    /// For field calendars, copies the last successful data transfer information of the source
    /// field's data set to the new calendar. A null Type or one that parses to Manual returns
    /// Abort, which CreateCalendarAsync does not treat as an error.
    /// </summary>
    private async Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(
    CalendarViewModel calendarInput,
    int calendarId,
    CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(calendarInput, nameof(calendarInput));

        if (calendarInput.Type is null
            || (Enum.TryParse(calendarInput.Type, ignoreCase: true, out CalendarType calendarType)
                && calendarType == CalendarType.Manual))
            return OperationResult.Abort();

        // The field is looked up by the FieldId from the input, and its owning data set supplies
        // the source of the copy.
        DataSetField? field =
            await _db.DataSetFields.FirstAsync(f => f.Id == calendarInput.FieldId, cToken);

        if (field is null)
            return OperationResult.NotFound();

        return await _dataTransferJobsInfosService.CopyLastSuccessDataTransferInfoAsync(
            field.EtlTableId,
            calendarId,
            cToken);
    }
}
