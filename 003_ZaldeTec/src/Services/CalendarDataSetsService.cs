/*
 * Creates, changes, refreshes and clones calendar data sets, whose rows come from a date-range
 * generation query rather than from user data. A calendar's limits come either from the distinct
 * values of an existing field or from explicit dates in the request. The limits and the query text
 * are stored as named DataSetParameter rows: MinDate, MaxDate, QueryString, and optionally
 * FieldId, DwhSchema and OriginalQueryString. When the data warehouse is used, the generated rows
 * are written into a warehouse table, and QueryString is replaced by a query over that table.
 * Create, change and clone read the application's data source from the shared application data
 * container after initializing it; refresh reads its field list as it stands.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using IApplicationDataContainer = ZaldeTec.Services.Interfaces.IApplicationDataContainer;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using System.Security.Claims;
using ZaldeTec.ApiControllers.DataSets;
using DbContext = ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;

namespace ZaldeTec.Services
{
    public class CalendarDataSetsService : ICalendarDataSetsService
    {
        /// <summary>
        /// Protected so a subclass overriding the virtual CreateCalendarAsync can use the same
        /// context. Every method here shares this one context, so entities staged by one call are
        /// persisted by whichever SaveChangesAsync runs next in the same scope.
        /// </summary>
        protected readonly DbContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IQueryDataService _queryDataService;
        private readonly IDwhService _dwhService;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IStorableMetaInformationService<DataSetMetaInformationDTO> _dataSetMetaInformationService;
        private readonly IModifyExpressionService _modifyExpressionService;
        private readonly IUsersService _usersService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Holds one application's data source and fields once InitializeAsync has run for that
        /// application. Create and change initialize it themselves; the private refresh only reads
        /// its DataSetFields list, so it sees whatever application was initialized last.
        /// </summary>
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly IPublisherFactory _publisherFactory;
        /// <summary>
        /// The options value is read once here, so settings changed later are not seen by this
        /// instance.
        /// </summary>
        private readonly DatabaseSettings _databaseSettings;
        private readonly ILogger<CalendarDataSetsService> _logger;
        private readonly IStringLocalizer<SharedResource> _localizer;
        /// <summary>
        /// Used only for the duplicate-name message, which create and change report in the same
        /// words.
        /// </summary>
        protected readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
        private readonly IDwhSchemasProvider _dwhSchemasProvider;
        private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;
        private readonly IMapper _mapper;

        public CalendarDataSetsService(
            DbContext db,
            IDataHandlersService dataHandlersService,
            IQueryDataService queryDataService,
            IDwhService dwhService,
            IAccessCheckerFacade accessCheckerFacade,
            IStorableMetaInformationService<DataSetMetaInformationDTO> dataSetMetaInformationService,
            IModifyExpressionService modifyExpressionService,
            IUsersService usersService,
            IAuditService auditService,
            IApplicationDataContainer applicationDataContainer,
            IPublisherFactory publisherFactory,
            IOptions<DatabaseSettings> databaseSettings,
            ILogger<CalendarDataSetsService> logger,
            IStringLocalizer<SharedResource> localizer,
            IStringLocalizer<DataSetsApiController> dataSetLocalizer,
            IDwhSchemasProvider dwhSchemasProvider,
            IDataTransferJobsInfosService dataTransferJobsInfosService,
            IMapper mapper
        )
        {
            _db = db;
            _dataHandlersService = dataHandlersService;
            _queryDataService = queryDataService;
            _dwhService = dwhService;
            _accessCheckerFacade = accessCheckerFacade;
            _dataSetMetaInformationService = dataSetMetaInformationService;
            _modifyExpressionService = modifyExpressionService;
            _usersService = usersService;
            _auditService = auditService;
            _applicationDataContainer = applicationDataContainer;
            _publisherFactory = publisherFactory;
            _databaseSettings = databaseSettings.Value;
            _logger = logger;
            _localizer = localizer;
            _dataSetLocalizer = dataSetLocalizer;
            _dwhSchemasProvider = dwhSchemasProvider;
            _dataTransferJobsInfosService = dataTransferJobsInfosService;
            _mapper = mapper;
        }

        /// <summary>
        /// Builds the parameter rows for a calendar without saving them. With a field calendar,
        /// FieldId, MinDate and MaxDate are taken from that field's distinct values; otherwise the
        /// request must carry both dates. The query template is chosen by engine and its startDate
        /// and endDate placeholders are filled in. When the warehouse is used, the filled template
        /// is kept as OriginalQueryString and QueryString becomes a query over the warehouse table.
        /// The data set with dataSetId must already be in the database or tracked, because it is
        /// looked up here.
        /// </summary>
        private async Task<List<DataSetParameter>> GetDataSetParametersForCalendarAsync(
            CalendarViewModel calendarInput, DataSource dataSource, int dataSetId)
        {
            // Getting min and max dates.
            if (calendarInput.Type == null || !Enum.TryParse<CalendarType>(calendarInput.Type, true, out var calendarType))
            {
                // A null type and any string that does not parse case-insensitively both fall back
                // to Manual, so for example "field" selects Field while "weekly" is handled as
                // Manual and then requires MinDate and MaxDate.
                calendarType = CalendarType.Manual;
            }

            var generateCalendarParameters = new List<DataSetParameter>();
            string minDate, maxDate;

            // Every type other than Field takes the explicit-date branch below, so only Field
            // calendars get a FieldId parameter.
            if (calendarType == CalendarType.Field)
            {
                // The exception's ParamName is the JSON property name of the request member, so
                // the caller's "Parameter '…' is required" message names the field as the client
                // sent it.
                ArgumentNullException.ThrowIfNull(calendarInput.FieldId, NamingHelper.GetJsonPropertyName(calendarInput, nameof(calendarInput.FieldId)));

                generateCalendarParameters.Add(new DataSetParameter
                {
                    Name = "FieldId",
                    Value = calendarInput.FieldId.ToString(),
                });

                // The limits are the lexically smallest and largest distinct values of the field,
                // trimmed to their date part.
                var dateLimits = await GetDateLimitsForFieldAsync(calendarInput.FieldId.Value);
                minDate = dateLimits.Dates.Min;
                maxDate = dateLimits.Dates.Max;
            }
            else
            {
                ArgumentNullException.ThrowIfNull(calendarInput.MinDate, NamingHelper.GetJsonPropertyName(calendarInput, nameof(calendarInput.MinDate)));
                ArgumentNullException.ThrowIfNull(calendarInput.MaxDate, NamingHelper.GetJsonPropertyName(calendarInput, nameof(calendarInput.MaxDate)));

                // Explicit dates are turned into ISO date strings so they take the same form as
                // the field-derived limits stored in MinDate and MaxDate.
                minDate = GlobalizationHelper.ToISODate(calendarInput.MinDate.Value);
                maxDate = GlobalizationHelper.ToISODate(calendarInput.MaxDate.Value);
            }

            generateCalendarParameters.Add(new DataSetParameter { Name = "MinDate", Value = minDate });
            generateCalendarParameters.Add(new DataSetParameter { Name = "MaxDate", Value = maxDate });

            // Getting query string.
            string queryString = null;
            // FindAsync returns a tracked instance when one exists. This lets CreateCalendarAsync
            // pass the data set it has just saved and have its IsDirect flag read here.
            var dataset = await _db.DataSets.FindAsync(dataSetId);
            string queryStringSource;

            // A direct data set on a database source runs on that source's own engine, which may
            // be PostgreSQL, ClickHouse or SQL Server. Any other engine throws before a parameter
            // is returned.
            if (dataSource.Category == DataSourceCategory.DB && dataset.IsDirect)
            {
                queryStringSource = dataSource.DataSourceType switch
                {
                    DataSourceType.PostgreSQL => FileResources.postgresGenerateCalendarQuery,
                    DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,
                    DataSourceType.MSSQL => FileResources.msSqlServerGenerateCalendarQuery,
                    _ => throw new NotImplementedException($"Calendar creation request cannot be received for the direct data source type {dataSource.DataSourceType}")
                };
                queryString = queryStringSource;
            }
            else
            {
                // Non-direct or non-database calendars take the template of the read-write
                // warehouse. Only PostgreSQL and ClickHouse warehouses are accepted here.
                var dwh = await _dwhService.GetDwhReadAndWriteAsync();
                queryStringSource = dwh.DataSourceType switch
                {
                    DataSourceType.PostgreSQL => FileResources.postgresGenerateCalendarQuery,
                    DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,
                    _ => throw new NotImplementedException($"Calendar creation request cannot be received for data warehouse with type not {DataSourceType.Clickhouse} or {DataSourceType.PostgreSQL}")
                };
                queryString = queryStringSource;
            }

            // This decides which handler fills the placeholders and whether QueryString ends up as
            // the generator query or as a read of the stored table.
            if (_dwhService.UseDwh(dataset))
            {
                var dataWarehouseHandler = _dataHandlersService.GetCastedDataWarehouseHandler(dataSource);
                var dataWarehouseSchemaName = _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                // The same handler object is used twice: once through its database-source
                // interface to fill placeholders, and once below to build the warehouse base
                // query.
                queryString = ((IDatabaseSource)dataWarehouseHandler).SubstituteParameterValueInQuery(queryString, "startDate", minDate);
                queryString = ((IDatabaseSource)dataWarehouseHandler).SubstituteParameterValueInQuery(queryString, "endDate", maxDate);

                // Builds a query that reads the calendar's warehouse table in the configured
                // schema, rather than one that generates dates.
                var queryBuilder = dataWarehouseHandler.ConstructDataWarehouseBaseQuery(dataWarehouseSchemaName, dataset);
                var query = queryBuilder.ToString();

                generateCalendarParameters.Add(new DataSetParameter
                {
                    Name = "DwhSchema",
                    Value = dataWarehouseSchemaName
                });

                // The filled generator query is kept under its own name. Both the query run during
                // create or change and the refresh read it back from this parameter, because
                // QueryString is about to point at the warehouse table.
                generateCalendarParameters.Add(new DataSetParameter
                {
                    Name = "OriginalQueryString",
                    Value = queryString
                });

                // From here on QueryString refers to the stored table. A warehouse calendar's
                // QueryString therefore never holds the generator SQL.
                queryString = query;
            }
            else
            {
                var dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSource.DataSourceType);
                queryString = dataSourceHandler.SubstituteParameterValueInQuery(queryString, "startDate", minDate);
                queryString = dataSourceHandler.SubstituteParameterValueInQuery(queryString, "endDate", maxDate);
            }

            generateCalendarParameters.Add(new DataSetParameter
            {
                Name = "QueryString",
                Value = queryString
            });

            // Each row is tied to the calendar through EtlTableId. UpdateDataSetParametersAsync
            // sets it again for rows it adds.
            generateCalendarParameters.ForEach(p => p.EtlTableId = dataSetId);

            return generateCalendarParameters;
        }

        /// <summary>
        /// Reads the field's distinct values through the query service and reduces them to the
        /// smallest and largest date strings.
        /// </summary>
        public async Task<DateLimitsViewModel> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken = default)
        {
            // Empty and null values are dropped, and each value is cut at its first 'T', so a
            // timestamp such as "…T10:30:00" keeps only its date part; a value without 'T' is kept
            // whole.
            var valuesAsDatesArray = (await _queryDataService.GetDistinctTableValuesByFieldId(fieldId, cToken))
                .Where(val => !string.IsNullOrEmpty(val))
                .Select(val => val.Split('T')[0])
                .ToArray();

            // Min and Max compare strings, not dates. They give chronological limits only when all
            // values share one year-first fixed-width format. On a field with no non-empty values,
            // both come back null rather than throwing.
            return new DateLimitsViewModel
            {
                Dates = new Dates
                {
                    Min = valuesAsDatesArray.Min(),
                    Max = valuesAsDatesArray.Max()
                }
            };
        }

        /// <summary>
        /// Runs a calendar's generator query against the application's data source and returns the
        /// rows and column metadata used to build the calendar's fields.
        /// </summary>
        private Task<QueryResult> GetGenerateCalendarQueryResultAsync(DataSource appDatasource, DataSet calendarDataset,
                                                                     IEnumerable<DataSetParameter> datasetParameters)
        {
            ArgumentNullException.ThrowIfNull(appDatasource, nameof(appDatasource));
            ArgumentNullException.ThrowIfNull(calendarDataset, nameof(calendarDataset));
            ArgumentNullException.ThrowIfNull(datasetParameters, nameof(datasetParameters));

            // For a warehouse calendar, QueryString reads a table that may not hold the new rows
            // yet, so the generator text kept in OriginalQueryString is run instead. Single throws
            // when the chosen parameter is missing or appears twice.
            var queryStringParamName = _dwhService.UseDwh(calendarDataset) ? "OriginalQueryString" : "QueryString";
            var queryString = datasetParameters.Single(p => p.Name == queryStringParamName).Value;

            // The handler is chosen from the calendar data set, while the query itself is sent to
            // appDatasource.
            var calendarDataSourceHandler = _dataHandlersService.GetDatabaseHandler(calendarDataset, false);
            var calendarQueryBuilder = new QueryBuilder(calendarDataSourceHandler, queryString);

            // No row limit (maxRows null) is passed, so a long date range is not cut short.
            return _queryDataService.GetDataSourceQueryResultAsync(appDatasource, calendarQueryBuilder, null);
        }

        /// <summary>
        /// With dataSetIds null every calendar is refreshed. An empty collection matches nothing,
        /// so no calendar is refreshed. Calendars are refreshed one after another in the order the
        /// query returns them.
        /// </summary>
        public async Task RefreshCalendarsAsync(IEnumerable<int>? dataSetIds = null, bool saveToDb = false, bool ignoreExceptions = false,
                                                CancellationToken cToken = default)
        {
            var calendarsQuery = _db.DataSets
                                    .Include(d => d.DataSource)
                                    .Include(d => d.Parameters)
                                    .Where(d => d.Type == EtlTableType.Calendar);

            // The Contains filter is translated into the SQL query, so the filtering happens in
            // the database.
            if (dataSetIds != null)
            {
                calendarsQuery = calendarsQuery.Where(c => dataSetIds.Contains(c.Id));
            }

            var calendars = await calendarsQuery.ToArrayAsync(cToken);

            foreach (var calendar in calendars)
            {
                // Each calendar's changes are saved inside its own refresh, so when a later
                // calendar fails, the earlier ones stay refreshed.
                try
                {
                    await RefreshCalendarAsync(calendar, saveToDb, cToken);
                }
                catch
                {
                    // With ignoreExceptions set, a failing calendar is skipped and the loop
                    // continues; otherwise the first failure ends the whole refresh.
                    if (!ignoreExceptions)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// SingleAsync throws when no data set has this id, or when the one that does is not a
        /// calendar.
        /// </summary>
        public async Task RefreshCalendarAsync(int calendarId, bool saveToDb = false, CancellationToken cToken = default)
        {
            var calendar = await _db.DataSets
                                    .Include(d => d.DataSource)
                                    .Include(d => d.Parameters)
                                    .Where(d => (d.Id == calendarId) && (d.Type == EtlTableType.Calendar))
                                    .SingleAsync(cToken);

            await RefreshCalendarAsync(calendar, saveToDb, cToken);
        }

        /// <summary>
        /// Recomputes a field calendar's date limits and, when they moved, rewrites its MinDate,
        /// MaxDate and query parameters. It then reloads the warehouse table when that is needed.
        /// Manual calendars and calendars whose field is not in the initialized application's field
        /// list keep their stored limits and query.
        /// </summary>
        private async Task RefreshCalendarAsync(DataSet calendar, bool saveToDb, CancellationToken cToken = default)
        {
            // Getting query string.
            var queryStringParamName = _dwhService.UseDwh(calendar) ? "OriginalQueryString" : "QueryString";

            var queryStringParam = calendar.Parameters
                                           .Single(p => string.Equals(p.Name, queryStringParamName, StringComparison.Ordinal));

            var queryString = queryStringParam.Value;

            // Getting min and max dates.
            var dataSetFieldIdParam = calendar.Parameters.SingleOrDefault(p => string.Equals(p.Name, "FieldId", StringComparison.Ordinal));

            // A missing, non-numeric or unknown FieldId skips the recomputation entirely. The
            // warehouse reload below then uses the stored query unchanged.
            if (int.TryParse(dataSetFieldIdParam?.Value, out var fieldId) && _applicationDataContainer.DataSetFields.Any(x => x.Id == fieldId))
            {
                var dateLimits = await GetDateLimitsForFieldAsync(fieldId, cToken);
                var minDate = dateLimits.Dates.Min;
                var maxDate = dateLimits.Dates.Max;

                var minDateParam = calendar.Parameters.Single(p => string.Equals(p.Name, "MinDate", StringComparison.Ordinal));
                var maxDateParam = calendar.Parameters.Single(p => string.Equals(p.Name, "MaxDate", StringComparison.Ordinal));

                // Both sides are compared as strings. For example, a stored MinDate that differs
                // from the field's current smallest date by even one day causes the query to be
                // rebuilt and saved.
                if (minDate != minDateParam.Value || maxDate != maxDateParam.Value)
                {
                    // Changed limits force the warehouse reload below, even when the caller passed
                    // false and the table is already loaded.
                    saveToDb = true;

                    var dataSource = calendar.DataSource;
                    string queryStringSource;

                    if (_dwhService.UseDwh(calendar))
                    {
                        var dwh = await _dwhService.GetDwhReadAndWriteAsync(cToken);
                        queryStringSource = dwh.DataSourceType switch
                        {
                            DataSourceType.PostgreSQL => FileResources.postgresGenerateCalendarQuery,
                            DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,
                            _ => throw new NotImplementedException($"Calendar refresh is not supported for data warehouse with type not {DataSourceType.Clickhouse} or {DataSourceType.PostgreSQL}")
                        };

                        // The template is taken again rather than editing the stored query,
                        // because the old dates are already baked into the stored text and the
                        // placeholders are gone.
                        queryString = queryStringSource;
                        var dwhHandler = (IDatabaseSource)_dataHandlersService.GetCastedDataWarehouseHandler(dataSource);
                        queryString = dwhHandler.SubstituteParameterValueInQuery(queryString, "startDate", minDate);
                        queryString = dwhHandler.SubstituteParameterValueInQuery(queryString, "endDate", maxDate);
                    }
                    else
                    {
                        queryStringSource = dataSource.DataSourceType switch
                        {
                            DataSourceType.PostgreSQL => FileResources.postgresGenerateCalendarQuery,
                            DataSourceType.Clickhouse => FileResources.clickhouseGenerateCalendarQuery,
                            DataSourceType.MSSQL => FileResources.msSqlServerGenerateCalendarQuery,
                            _ => throw new NotImplementedException($"Calendar refresh is not supported for the direct data source type {dataSource.DataSourceType}")
                        };
                        queryString = queryStringSource;
                        var databaseHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSource.DataSourceType);
                        queryString = databaseHandler.SubstituteParameterValueInQuery(queryString, "startDate", minDate);
                        queryString = databaseHandler.SubstituteParameterValueInQuery(queryString, "endDate", maxDate);
                    }

                    // The parameter objects were loaded with Include, so they are tracked and
                    // these assignments are saved by the next line.
                    minDateParam.Value = minDate;
                    maxDateParam.Value = maxDate;
                    queryStringParam.Value = queryString;
                    await _db.SaveChangesAsync(cToken);
                }
            }

            // Refreshing a calendar in a data warehouse.
            var dataSetHandler = _dataHandlersService.GetDefaultStorableHandler();

            // A warehouse calendar is reloaded when the limits changed, when the caller asked for
            // it, or when its table has not been loaded yet. Non-warehouse calendars stop here,
            // having only their parameters refreshed.
            var isDwhDataSet = _dwhService.UseDwh(calendar) &&
                               (saveToDb || !await dataSetHandler.CheckDataSetLoadedAsync(calendar.Id, cToken: cToken));

            if (isDwhDataSet)
            {
                var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(calendar);
                var databaseName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(calendar.Id, cToken);
                var tableName = DwhTableNameHelper.GetEtlTableName(calendar);

                // The generator query is run through the warehouse handler, with no row limit
                // passed, and its result replaces the calendar's table in its storage schema.
                var result = await dataWarehouseHandler.GetDataWarehouseQueryResult(
                                                            new QueryBuilder(dataWarehouseHandler, queryString),
                                                            null, true, cToken);

                await dataWarehouseHandler.SaveQueryResultToDbAsync(result, databaseName, tableName, cToken);
                // The metadata is saved after the table is written, so it describes the rows just
                // stored.
                await _dataSetMetaInformationService.SaveMetaInformationAsync(calendar.Id, cToken);
            }
        }

        /// <summary>
        /// Entry point for creating a calendar: checks the application and access, then creates the
        /// calendar inside a database transaction. Every outcome except a missing token produces an
        /// audit record. Known failures are turned into localized errors, and any other exception
        /// is returned as an error result rather than thrown.
        /// </summary>
        public async Task<IOperationResult<int>> CreateCalendarAsync(CalendarViewModel calendarInput, ClaimsPrincipal user,
                                                                     CancellationToken cToken)
        {
            // Applications are matched on their external id. SingleOrDefaultAsync throws if two
            // applications share it, and that exception is not caught here.
            var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == calendarInput.ApplicationId, cToken);

            if (app == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", null, 0, "Failed", "Application is not found");

                return OperationResult.Error<int>(new Exception(_localizer["ApplicationIsNotFound"]));
            }

            // The stored name carries the application id, so the same display name can be used in
            // different applications.
            string calendarName = NamingHelper.GetFullCalendarName(app.Id, calendarInput.Name);

            // The owner is resolved from the identity name and may be null when no user matches.
            string? ownerId = await _usersService.GetUserIdByName(user.Identity.Name);
            // This entity is never added to the context. It only gives the access checker the
            // name, owner and type it checks creation rights against.
            var calendarDataToCheckAccess = new DataSet { Name = calendarName, OwnerId = ownerId, Type = EtlTableType.Calendar };

            if (!await _accessCheckerFacade.CheckCreateAsync<DataSet, int>(calendarDataToCheckAccess, cToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", "AccessDenied");

                return OperationResult.AccessDenied<int>();
            }

            // Covers every SaveChangesAsync made by the inner create and by the copy below, so a
            // failure rolls back the data set row that was saved early to get its id.
            using var transaction = await _db.Database.BeginTransactionAsync(cToken);

            try
            {
                var dataSet = await CreateCalendarAsync(calendarInput, calendarName, ownerId, cToken);
                // Persists the application links that the inner create staged but did not save.
                await _db.SaveChangesAsync(cToken);
                // A failed copy of the last transfer info is only logged and does not stop the
                // commit. An exception thrown from the copy is not covered by this, and goes to
                // the catch blocks.
                var result = await CopyLastSuccessDataTransferInfoAsync(calendarInput, dataSet.Id, cToken);
                if (result.Status == StatusOperation.Exception)
                {
                    _logger.LogError(result.Exception, result.Exception.Message);
                }
                await transaction.CommitAsync(cToken);
                // The success audit is written after the commit.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", dataSet.Name, dataSet.Id, "Success", "Calendar was created");

                return OperationResult.Success(dataSet.Id);
            }
            catch (DataSetWithSameNameAlreadyExistsException dataSetWithSameNameAlreadyExistsException)
            {
                // Each known exception maps to its own audit reason and localized message after
                // the rollback. Exceptions not listed here fall through to the general handler at
                // the end.
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", "DataSet with same name already exists");

                return OperationResult.Error<int>(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
            }
            catch (ApplicationNotFoundException applicationNotFoundException)
            {
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", "Application is not found");

                return OperationResult.Error<int>(new Exception(_localizer["ApplicationIsNotFound"]));
            }
            catch (DataSourceNotFoundException dataSourceNotFoundException)
            {
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", "Data connection is not found");

                return OperationResult.Error<int>(new Exception(_localizer["DataSourceIsNotFound"]));
            }
            catch (FieldAliasNotUniqueException fieldAliasNotUniqueException)
            {
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", "Fields alias must be unique");

                return OperationResult.Error<int>(new Exception(_localizer["FieldsAliasMustBeUnique"]));
            }
            catch (ArgumentNullException argumentNullException)
            {
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", $"Parameter '{argumentNullException.ParamName}' is required");

                // ParamName here is the JSON property name passed to ThrowIfNull, so it appears in
                // the localized message as the client spelled it.
                return OperationResult.Error<int>(new Exception(_localizer["ParameterIsRequired", argumentNullException.ParamName]));
            }
            catch (TokenMissingException)
            {
                // A missing token is rethrown without explicit rollback or audit. Disposing the
                // uncommitted transaction at the end of the using scope rolls it back.
                throw;
            }
            catch (Exception exception)
            {
                // Whatever else fails is rolled back, and its raw message goes both into the audit
                // record and into the returned error.
                await transaction.RollbackAsync(cToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", calendarName, 0, "Failed", exception.Message);

                return OperationResult.Error<int>(exception);
            }
        }

        /// <summary>
        /// Creates and saves a calendar data set with its parameters and fields, fills its
        /// warehouse table when the warehouse is used, and stages its application links. It does
        /// not commit them. The caller is expected to wrap it in a transaction and call
        /// SaveChangesAsync afterwards.
        /// </summary>
        public virtual async Task<DataSet> CreateCalendarAsync(CalendarViewModel calendarInput, string calendarName, string userId, CancellationToken cToken)
        {
            // The name is checked against every data set, not only the calendars of this
            // application.
            if (await _db.DataSets.AnyAsync(s => s.Name == calendarName, cToken))
            {
                throw new DataSetWithSameNameAlreadyExistsException(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]);
            }

            var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == calendarInput.ApplicationId, cToken);
            if (app == null)
            {
                throw new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"]);
            }

            // The rest of the method relies on the container describing this application, in
            // particular its data source.
            await _applicationDataContainer.InitializeAsync(app.Id, cToken);

            if (_applicationDataContainer.DataSource == null)
            {
                throw new DataSourceNotFoundException(_localizer["DataSourceIsNotFound"]);
            }

            // IsDirect is true only when the source is not a file and the application has no
            // non-direct data set yet. For example, an application that already holds one
            // non-direct data set gets a non-direct calendar even on a database source.
            var dataSet = new DataSet
            {
                Name = calendarName,
                DataSourceId = _applicationDataContainer.DataSource.Id,
                OwnerId = userId,
                Type = EtlTableType.Calendar,
                IsDirect = _applicationDataContainer.DataSource.Category != DataSourceCategory.File &&
                           !await _db.ApplicationDataSets.AnyAsync(ads => (ads.ApplicationId == app.Id) && !ads.DataSet.IsDirect, cToken)
            };

            _db.Add(dataSet);
            // Saved at this point so the database assigns the id. The parameters below need the id
            // as EtlTableId, and the parameter builder and the schema lookup look the data set up
            // by it.
            await _db.SaveChangesAsync(cToken);

            List<DataSetParameter> dataSetParameters = await GetDataSetParametersForCalendarAsync(
                calendarInput, _applicationDataContainer.DataSource, dataSet.Id);

            QueryResult queryResult = await GetGenerateCalendarQueryResultAsync(
                _applicationDataContainer.DataSource, dataSet, dataSetParameters);

            // One field is made per result column, so the calendar's fields are whatever columns
            // the generator query returns.
            var dataSetFields = GetDataSetFieldsFromQueryResult(queryResult);

            var fieldAliases = dataSetFields.Select(f => f.ColumnAlias).ToArray();

            // For example, three columns with aliases A, B and A give 3 distinct-count 2, and the
            // create is aborted.
            if (dataSetFields.Count != fieldAliases.Distinct().Count())
            {
                throw new FieldAliasNotUniqueException(_localizer["FieldsAliasMustBeUnique"]);
            }

            // Assigning the collections and saving inserts the parameter and field rows linked to
            // this data set.
            dataSet.Parameters = dataSetParameters;
            dataSet.Fields = dataSetFields;
            await _db.SaveChangesAsync(cToken);

            // A warehouse calendar gets its rows written immediately from the result already
            // fetched, so the generator query is not run a second time.
            if (_dwhService.UseDwh(dataSet))
            {
                var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(dataSet);
                var databaseName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
                var tableName = DwhTableNameHelper.GetEtlTableName(dataSet);

                await dataWarehouseHandler.SaveQueryResultToDbAsync(queryResult, databaseName, tableName, cToken);

                await _dataSetMetaInformationService.SaveMetaInformationAsync(dataSet.Id, cToken);
            }

            // The links are only added to the context here. The caller's SaveChangesAsync persists
            // them.
            var applicationDataSet = new ApplicationDataSet
            {
                ApplicationId = app.Id,
                DataSetId = dataSet.Id
            };

            _db.Add(applicationDataSet);

            // The application is linked to its data source only when that link is missing, which
            // avoids a duplicate ApplicationDataSource row.
            bool isCalendarLinkedWithApp = await _db.ApplicationDataSources
                                                    .AnyAsync(ads => (ads.ApplicationId == app.Id) &&
                                                                     (ads.DataSourceId == _applicationDataContainer.DataSource.Id),
                                                                     cToken);

            if (!isCalendarLinkedWithApp)
            {
                var applicationDataSource = new ApplicationDataSource
                {
                    ApplicationId = app.Id,
                    DataSourceId = _applicationDataContainer.DataSource.Id
                };

                _db.Add(applicationDataSource);
            }

            return dataSet;
        }

        /// <summary>
        /// Rebuilds an existing calendar from new input. It validates the application, access and
        /// name, then builds the parameters and runs the generator query. For warehouse calendars
        /// it replaces the stored table, then updates fields, name and parameters, and saves once
        /// at the end. No transaction is opened here.
        /// </summary>
        public async Task<IOperationResult> ChangeCalendarAsync(CalendarViewModel calendarInput,
                                                                   ClaimsPrincipal user,
                                                                   int calendarId, CancellationToken cToken)
        {
            var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == calendarInput.ApplicationId, cToken);

            if (app == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", null, calendarId, "Failed", "Application is not found");

                return OperationResult.Error(new Exception(_localizer["ApplicationIsNotFound"]));
            }

            var newCalendarName = NamingHelper.GetFullCalendarName(app.Id, calendarInput.Name);

            // Access is checked for updating the stored calendar id, before the data set is even
            // loaded.
            if (!await _accessCheckerFacade.CheckAsync<DataSet, int>(calendarId, AllowOperationType.Update, cToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", newCalendarName, calendarId, "Failed", "AccessDenied");

                return OperationResult.AccessDenied();
            }

            var dataSet = await _db.DataSets
                                   .Include(i => i.DataSource)
                                   .SingleOrDefaultAsync(s => s.Id == calendarId, cToken);

            if (dataSet == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", newCalendarName, calendarId, "Failed", "DataSet is not found");

                return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"]));
            }

            // Keeping the current name skips the uniqueness check; renaming to a name held by any
            // other data set is refused.
            if ((dataSet.Name != newCalendarName) &&
                await _db.DataSets.AnyAsync(s => s.Name == newCalendarName, cToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", newCalendarName, dataSet.Id, "Failed", "DataSet with same name already exists");

                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
            }

            // The parameters are built from the application's current data source. That source
            // also replaces the calendar's DataSourceId further down.
            await _applicationDataContainer.InitializeAsync(app.Id, cToken);
            List<DataSetParameter> dataSetParameters;

            // Only the parameter building is guarded. Missing request values become a
            // ParameterIsRequired error, and other failures are returned with their raw message.
            try
            {
                dataSetParameters = await GetDataSetParametersForCalendarAsync(
                    calendarInput, _applicationDataContainer.DataSource, calendarId);
            }
            catch (ArgumentNullException argumentNullException)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet",
                                                             newCalendarName, calendarId, "Failed",
                                                             $"Parameter '{argumentNullException.ParamName}' is required");

                return OperationResult.Error(new Exception(_localizer["ParameterIsRequired", argumentNullException.ParamName]));
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception exception)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", newCalendarName, calendarId, "Failed", exception.Message);

                return OperationResult.Error(exception);
            }

            // From here on, exceptions are not caught in this method and reach the caller.
            QueryResult queryResult = await GetGenerateCalendarQueryResultAsync(
                _applicationDataContainer.DataSource, dataSet, dataSetParameters);

            // Subscribers are notified of the loading start, the old warehouse storage is deleted,
            // and the new rows are saved. The completion is then announced, so the two subscribers
            // see the table being replaced.
            if (_dwhService.UseDwh(dataSet))
            {
                var publisher = _publisherFactory.CreatePublisher();
                var storableHandler = _dataHandlersService.GetDefaultStorableHandler();
                publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db, storableHandler, _logger));
                publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, storableHandler, _logger));

                var loadingMessage = new DataSetLoadingMessage(dataSet.Id, DataSetLoadingEventStage.Started);
                await publisher.NotifySubscribersAsync(loadingMessage, cToken);

                var tableName = DwhTableNameHelper.GetEtlTableName(dataSet);
                var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(dataSet);
                // The old storage is removed before the new rows are written, so the table is
                // built only from this query's result.
                await storableHandler.DeleteDataWarehouseEtlTableStorageAsync(dataSet, cToken);

                // DwhSchema is always added by the parameter builder when the warehouse is used,
                // so First finds it here.
                var dwhSchemaName = dataSetParameters.First(p => p.Name == "DwhSchema").Value;
                await dataWarehouseHandler.SaveQueryResultToDbAsync(queryResult, dwhSchemaName, tableName, cToken);
                await _dataSetMetaInformationService.SaveMetaInformationAsync(dataSet.Id, cToken);

                // The completion message is a copy of the start message, with only its stage
                // changed.
                await publisher.NotifySubscribersAsync(loadingMessage with { LoadingStage = DataSetLoadingEventStage.Completed }, cToken);
            }

            // The field entities built here are not attached to the context.
            // UpdateDataSetFieldsAsync only uses their values.
            var dataSetFields = GetDataSetFieldsFromQueryResult(queryResult);

            // The display name is taken while the data set still has its old name; formula updates
            // need it to find existing references.
            var originalCalendarName = NamingHelper.GetDataSetDisplayName(dataSet);

            // Обновление полей нужно выполнять до смены имени календаря для корректного обновления формульных полей.
            var updateResult = await UpdateDataSetFieldsAsync(calendarId, dataSetFields, originalCalendarName, calendarInput.Name, cToken);
            // On a formula update failure the method returns at once. Field removals and edits
            // already staged in the context are not saved by this method.
            if (updateResult.Status != StatusOperation.Success)
            {
                return updateResult;
            }

            var ownerId = await _usersService.GetUserIdByName(user.Identity.Name);

            // These are edits to the tracked entity. They are persisted by the SaveChangesAsync at
            // the end.
            dataSet.Name = newCalendarName;
            dataSet.DataSourceId = _applicationDataContainer.DataSource.Id;
            dataSet.DateModified = DateTime.UtcNow;
            dataSet.ModifiedBy = ownerId;

            // Upserts parameters by name and removes those the new input no longer produces, for
            // example FieldId when a calendar changes from Field to Manual.
            await UpdateDataSetParametersAsync(calendarId, dataSetParameters);

            var fieldAliases = dataSetFields.Select(f => f.ColumnAlias).ToArray();

            // The alias check comes after the warehouse table has been rewritten and the changes
            // have been staged. On failure the method returns without calling SaveChangesAsync.
            if (dataSetFields.Count != fieldAliases.Distinct().Count())
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name,
                                                             dataSet.Id, "Failed", "Fields alias must be unique");

                return OperationResult.Error(new Exception(_localizer["FieldsAliasMustBeUnique"]));
            }

            // The success audit is written before the save, so a failing save still leaves a
            // success record.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, dataSet.Id, "Success", "Calendar was updated");
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }

        /// <summary>
        /// Matches stored fields to new ones by column name. Unmatched stored fields are removed,
        /// matched ones have formulas referring to them rewritten and their values copied, and new
        /// columns become new fields. It stages these changes without saving them. For example,
        /// stored {Date, Year} and new {Date, Week}: Year is removed, Date is updated and Week is
        /// added.
        /// </summary>
        private async Task<IOperationResult> UpdateDataSetFieldsAsync(int dataSetId, IEnumerable<DataSetField> dataSetFields, string oldDataSetName, string newDataSetName, CancellationToken cToken)
        {
            var existingFields = await _db.DataSetFields
                                          .Where(f => f.EtlTableId == dataSetId)
                                          .ToArrayAsync(cToken);

            // ToArray takes a snapshot of the fields to remove before any Remove call changes
            // tracking state.
            foreach (var existingField in existingFields.Where(existingField => dataSetFields.All(newField => newField.ColumnName != existingField.ColumnName)).ToArray())
            {
                _db.Remove(existingField);
            }

            foreach (var newField in dataSetFields)
            {
                var existingField = existingFields.FirstOrDefault(x => x.ColumnName == newField.ColumnName);

                if (existingField != null)
                {
                    // Formula texts are rewritten from the old alias and data set name to the new
                    // ones before the field itself changes. A failure ends the update with that
                    // result, and later fields are left untouched.
                    var result = await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(existingField.ColumnAlias, newField.ColumnAlias, oldDataSetName, newDataSetName, existingField.Id, cancellationToken: cToken);
                    if (result.Status != StatusOperation.Success)
                    {
                        return result;
                    }

                    // The column name already matches, so only alias, field type and data type can
                    // actually change.
                    existingField.ColumnAlias = newField.ColumnAlias;
                    existingField.ColumnName = newField.ColumnName;
                    existingField.FieldType = newField.FieldType;
                    existingField.DataType = newField.DataType;
                }
                else
                {
                    // The new entity gets the calendar id explicitly, because the incoming field
                    // objects carry no EtlTableId.
                    var newDbField = new DataSetField
                    {
                        EtlTableId = dataSetId,
                        ColumnName = newField.ColumnName,
                        ColumnAlias = newField.ColumnAlias,
                        FieldType = newField.FieldType,
                        DataType = newField.DataType
                    };

                    _db.DataSetFields.Add(newDbField);
                }
            }
            // Success is returned with all changes still only staged. ChangeCalendarAsync saves
            // them later.
            return OperationResult.Success();
        }

        /// <summary>
        /// Synchronizes stored parameters with the new list by name: it updates values, adds
        /// missing names and removes names no longer produced. Nothing is saved here.
        /// SingleOrDefault throws if two stored parameters of this calendar share a name.
        /// </summary>
        private async Task UpdateDataSetParametersAsync(int dataSetId, IEnumerable<DataSetParameter> dataSetParameters)
        {
            var existingParameters = await _db.DataSetParameters
                                              .Where(p => p.EtlTableId == dataSetId)
                                              .ToArrayAsync();

            // The list is materialized once, so the add loop and the removal check below see the
            // same items.
            var newParameters = dataSetParameters.ToList();

            foreach (var newParam in newParameters)
            {
                var existingParam = existingParameters.SingleOrDefault(p => p.Name == newParam.Name);

                if (existingParam == null)
                {
                    // An incoming object is added to the context as is, after being tied to this
                    // calendar.
                    newParam.EtlTableId = dataSetId;
                    _db.DataSetParameters.Add(newParam);
                }
                else
                {
                    existingParam.Value = newParam.Value;
                }
            }

            // For example, a calendar moving from warehouse to direct storage loses its DwhSchema
            // and OriginalQueryString rows here.
            foreach (var existingParam in existingParameters)
            {
                if (!newParameters.Any(p => p.Name == existingParam.Name))
                {
                    _db.DataSetParameters.Remove(existingParam);
                }
            }
        }

        /// <summary>
        /// Projects each column of the query result into a new, unsaved DataSetField, in column
        /// order. EtlTableId is left unset; the data set relationship or the caller supplies it.
        /// </summary>
        private List<DataSetField> GetDataSetFieldsFromQueryResult(QueryResult queryResult)
            => queryResult.QueryData.FieldData
                          .Select(d => new DataSetField
                          {
                              ColumnName = d.ColumnName,
                              ColumnAlias = d.ColumnAlias,
                              FieldType = d.FieldType,
                              DataType = d.DataType
                          })
                          .ToList();

        /// <summary>
        /// Copies the last successful transfer info from the data set that owns the calendar's
        /// source field onto the new calendar. Calendars with no type or the Manual type get Abort
        /// and copy nothing.
        /// </summary>
        private async Task<IOperationResult> CopyLastSuccessDataTransferInfoAsync(CalendarViewModel calendarInput, int calendarId,
                                                                                  CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(calendarInput, nameof(calendarInput));

            // Only a null type and a type that parses to Manual abort. A type string that does not
            // parse goes on to the field lookup, although the parameter builder handled it as
            // Manual.
            if (calendarInput.Type == null ||
                (Enum.TryParse<CalendarType>(calendarInput.Type, true, out var calendarType) && calendarType == CalendarType.Manual))
            {
                return OperationResult.Abort();
            }

            // FirstAsync throws when no field has this id. Inside CreateCalendarAsync that
            // exception reaches the general catch and rolls the creation back.
            var firstField = await _db.DataSetFields.FirstAsync(field => field.Id == calendarInput.FieldId, cToken);

            if (firstField == null)
            {
                return OperationResult.NotFound();
            }

            // The source data set is the field's owner, EtlTableId, and not the field itself.
            return await _dataTransferJobsInfosService.CopyLastSuccessDataTransferInfoAsync(firstField.EtlTableId, calendarId, cToken);
        }

        /// <summary>
        /// Clones the calendars of the source application into the duplicated application.
        /// </summary>
        public async Task<Dictionary<int, DataSetField>> CloneCalendarsAsync(
            Application sourceApplication, Application duplicatedApplication, string userId,
            CancellationToken cToken = default)
        {
            // The duplicated application must already have its id, because the copies' names are
            // built from it.
            ArgumentNullException.ThrowIfNull(sourceApplication, nameof(sourceApplication));
            ArgumentNullException.ThrowIfNull(duplicatedApplication, nameof(duplicatedApplication));
            ArgumentException.ThrowIfNullOrWhiteSpace(userId, nameof(userId));

            // The container is initialized only when it does not already hold the source
            // application. The refresh called below reads its field list.
            if (!_applicationDataContainer.CheckInitialization(sourceApplication.Id))
            {
                await _applicationDataContainer.InitializeAsync(sourceApplication.Id, cToken);
            }

            // The source application's links must be loaded together with their data sets, fields
            // and parameters, since all three are read below.
            var calendarsLinks = new List<ApplicationDataSet>();
            calendarsLinks.AddRange(sourceApplication.ApplicationDataSets.Where(x => x.DataSet.Type == EtlTableType.Calendar));

            // A null collection is replaced with an empty one, so the links added below have a
            // collection to go into.
            duplicatedApplication.ApplicationDataSets ??= [];
            // Maps each source field id to its copy. The copies get their ids only at the save
            // after the loop, so the dictionary holds entities, not ids.
            var newFieldIds = new Dictionary<int, DataSetField>();
            var duplicatedCalendarFromDwhIds = new List<int>();

            // Each calendar is copied as: data set row, fields, parameters, optional warehouse
            // table, and link to the new application.
            foreach (var calendarLink in calendarsLinks)
            {
                // Creating and saving new datasets for the duplicated app.
                var duplicatedCalendar = _mapper.Map<DataSet>(calendarLink.DataSet);
                duplicatedCalendar.Name = NamingHelper.ReplaceAppIdInCalendarFullName(calendarLink.DataSet.Name, duplicatedApplication.Id);
                duplicatedCalendar.CreateDate = DateTime.UtcNow;
                duplicatedCalendar.OwnerId = userId;

                _db.DataSets.Add(duplicatedCalendar);
                // Saved inside the loop so the copy has an id before its warehouse table name is
                // derived from it.
                await _db.SaveChangesAsync(cToken);

                // Creating and saving new application data sets for the duplicated app.
                var duplicatedCalendarLink = _mapper.Map<ApplicationDataSet>(calendarLink);
                var duplicatedFields = new List<DataSetField>(calendarLink.DataSet.Fields.Count);

                foreach (var field in calendarLink.DataSet.Fields)
                {
                    var duplicatedField = _mapper.Map<DataSetField>(field);
                    duplicatedField.DataSet = duplicatedCalendar;
                    duplicatedFields.Add(duplicatedField);
                    // Add throws if the same source field id is met twice.
                    newFieldIds.Add(field.Id, duplicatedField);
                }

                var useDwh = _dwhService.UseDwh(duplicatedCalendar);
                if (useDwh)
                {
                    // The source calendar is refreshed first. Its parameters are tracked by this
                    // context, so the copies made below take any updated limits and query text.
                    await RefreshCalendarAsync(calendarLink.DataSet.Id, false, cToken);
                }

                var duplicatedParameters = new List<DataSetParameter>(calendarLink.DataSet.Parameters.Count);

                foreach (var parameter in calendarLink.DataSet.Parameters)
                {
                    var duplicatedParameter = _mapper.Map<DataSetParameter>(parameter);
                    duplicatedParameter.DataSet = duplicatedCalendar;
                    duplicatedParameters.Add(duplicatedParameter);
                }

                // The source's warehouse table is copied to the new calendar's table name in the
                // same schema. The copy's QueryString is pointed at the new table, while
                // OriginalQueryString is copied unchanged.
                if (useDwh)
                {
                    var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(calendarLink.DataSet);
                    var databaseName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(calendarLink.DataSet.Id, cToken);
                    var tableName = DwhTableNameHelper.GetEtlTableName(calendarLink.DataSet);
                    var duplicatedTableName = DwhTableNameHelper.GetEtlTableName(duplicatedCalendar);
                    await dataWarehouseHandler.DuplicateTableAsync(databaseName, tableName, duplicatedTableName, cToken: cToken);

                    var queryBuilder = dataWarehouseHandler.ConstructDataWarehouseBaseQuery(databaseName, duplicatedCalendar);

                    // Single throws if the source calendar has no QueryString parameter or has
                    // more than one.
                    duplicatedParameters.Single(p => string.Equals(p.Name, "QueryString", StringComparison.Ordinal)).Value = queryBuilder.ToString();
                    // These ids get their metadata saved only after all copies and their tables
                    // exist.
                    duplicatedCalendarFromDwhIds.Add(duplicatedCalendar.Id);
                }

                // The fields and parameters are attached through navigation properties and
                // inserted by the save after the loop.
                duplicatedCalendar.Parameters = duplicatedParameters;
                duplicatedCalendar.Fields = duplicatedFields;
                duplicatedCalendarLink.DataSet = duplicatedCalendar;

                duplicatedApplication.ApplicationDataSets.Add(duplicatedCalendarLink);
            }

            // This save assigns ids to the copied fields, which the FieldId remapping below
            // depends on.
            await _db.SaveChangesAsync(cToken);

            // FieldId parameters of calendars in the duplicated application are pointed at the
            // copied field when the old id is in the dictionary. Ids not found, such as fields of
            // non-calendar data sets, keep their value.
            foreach (var parameter in duplicatedApplication.ApplicationDataSets
                                                           .Select(appDs => appDs.DataSet)
                                                           .Where(dataSet => dataSet.Type == EtlTableType.Calendar)
                                                           .SelectMany(dataSet => dataSet.Parameters)
                                                           .Where(parameter =>
                                                                   string.Equals(parameter?.Name, "FieldId", StringComparison.Ordinal)))
            {
                // A non-numeric value throws here, while a null value converts to 0 and so matches
                // no entry.
                var fieldId = Convert.ToInt32(parameter.Value);

                if (newFieldIds.TryGetValue(fieldId, out var newField))
                {
                    parameter.Value = newField.Id.ToString();
                    _db.Update(parameter);
                }
            }

            // Persists the remapped FieldId values before metadata is written.
            await _db.SaveChangesAsync(cToken);

            foreach (var datasetId in duplicatedCalendarFromDwhIds)
            {
                await _dataSetMetaInformationService.SaveMetaInformationAsync(datasetId, cToken);
            }

            // The map is returned so the caller can redirect its own references from old field ids
            // to the copied fields.
            return newFieldIds;
        }
    }
}
