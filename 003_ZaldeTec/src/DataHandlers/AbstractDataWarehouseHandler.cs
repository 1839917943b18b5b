/*
 * Holds the warehouse logic shared by all warehouse dialects. Subclasses supply connections,
 * schema handling and dialect SQL through the abstract members, and this class builds the
 * surrounding query, table and parameter workflows on top of them. Filter-option methods compose a
 * CTE query with a query composer, then run it against the source for direct datasets or against
 * the warehouse for the others. Table-writing methods open their own connection from the warehouse
 * connection string, raise its Timeout from a record count and run DDL and DML in a fixed order;
 * the copy, insert, save and rename methods wrap failures in SqlLoadException. Location methods
 * keep EtlTableParameters and DataSourceParameters in DatabaseContext in step with where tables
 * live, and MoveTableAsync emits the move statement for PostgreSQL or ClickHouse.
 */
using System.Collections.Immutable;
using System.Data.Common;
using Clickhouse = ClickHouse.Client.ADO;
using Npgsql;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Core.DTOs.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DatabaseQueryHandlers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Factories.Abstract;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.QueryComposers.Implementation;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.Database.Extensions;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Audit;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Core.Configuration;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.DataHandlers
{
    /// <summary>
    /// Members used here but not declared in this class, such as QuoteIdentifier, CreateConnection,
    /// DatabaseContext, Settings and Type, come from AbstractDatabaseHandler or its ancestors; each
    /// dialect subclass fills in the abstract members of the Definitions region.
    /// </summary>
    public abstract class AbstractDataWarehouseHandler : AbstractDatabaseHandler, IDataWarehouse
    {
        #region Definitions

        protected abstract string DataWarehouseConnectionKey { get; }
        /// <summary>
        /// Callers here open the returned connection themselves and dispose or close it when done,
        /// so each call has to yield a connection that no one else is using.
        /// </summary>
        protected abstract DbConnection GetDataWarehouseConnection();

        /// <summary>
        /// Called after a table drop or move, with the schema that held the table; every caller in
        /// this class ignores the returned bool.
        /// </summary>
        protected abstract Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(string databaseSchema,
                                                                            CancellationToken cToken = default);

        /// <summary>
        /// SaveQueryResultToDbAsync and CreateRelationshipShadowTableAsync call this with
        /// checkExistence true before they open the connection they pass, so an implementation
        /// receives a closed connection from them.
        /// </summary>
        protected abstract Task CreateSchemaAsync(DbConnection connection, string schemaName,
                                                  bool checkExistence = false);

        /// <summary>
        /// DatabaseExistsAsync treats any returned row as proof that the database exists, so this
        /// query has to return no rows for an absent database.
        /// </summary>
        protected abstract string GetSelectDatabaseQuery(string databaseName);

        /// <summary>
        /// DuplicateTableAsync passes fully quoted schema.table names for both source and target,
        /// and it copies rows itself afterwards when asked.
        /// </summary>
        protected abstract string GetDuplicateTableWithoutDataQuery(string source, string target,
                                                                     bool checkExistence = false,
                                                                     string? engine = null);

        /// <summary>
        /// GetTableColumnDescriptions passes the field's Min and Max here; GetCreateTableQuery
        /// nulls both first, so the tables it creates get types chosen without value bounds.
        /// </summary>
        protected abstract string GetSqlDataType(DataSetFieldDataType dataType, bool nullable, long? min, long? max);

        /// <summary>
        /// SaveQueryResultToDbAsync passes a quoted schema.table old name with a bare new name,
        /// while RenameTableAsync passes whatever full names its caller built and no schema.
        /// </summary>
        protected abstract string GetRenameTableQuery(string oldName, string newName, string? schema = null);

        public abstract Task<KeyValuePair<bool, Exception>> CheckDataWarehouseConnectivity(DataSource dataSource,
                                                                                          CancellationToken cToken = default);

        public abstract Task LoadDatabaseDataIntoTempTable(EtlTable etlTable, QueryBuilder query, bool isPreliminaryLoad,
                                                           string? userName = null,
                                                           CancellationToken cToken = default);

        public abstract Task<QueryResultStreaming> GetQueryResultStreamedAsync(string readingQuery, string? userName = null,
                                                                               CancellationToken cToken = default);

        public abstract Task<IImmutableList<string>> GetListNamePrimaryKeysOfTableAsync(string schemaName, string tableName,
                                                                                        CancellationToken cToken = default);

        public abstract Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(DataSet dataSet,
                                                                                                 DataSource dataSource,
                                                                                                 TimeSpan commandTimeout,
                                                                                                 CancellationToken cToken = default);

        public abstract Task<object?> GetScalarQueryResultAsync(QueryBuilder query, CancellationToken cToken = default);

        public abstract Task<int> ExecuteNonQueryAsync(QueryBuilder query, CancellationToken cToken = default);

        public abstract Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default);

        #endregion

        #region General methods

        /// <summary>
        /// Reads the connection string for this handler's DataSourceType from the database
        /// settings; the save, duplicate, insert and rename methods all start from it.
        /// </summary>
        public virtual string GetDataWarehouseConnectionString()
                => Settings.DatabaseSettings.GetDataWarehouseConnectionString(Type);

        #endregion

        #region Data Source

        /// <inheritdoc/>
        public async Task<QueryResult> GetFilterOptionValuesByFieldIdAsync(
            DataSource dataSource,
            DataSetFieldDTO targetDataSetField,
            int applicationId,
            List<DataFilterGroup> allDataFilters,
            List<DataFilterGroup> dataFilters,
            List<DataFilterGroup> rlsFilters,
            DashboardItemViewOptionsViewModel options,
            IEnumerable<DataConfigItem>? sortConfigData = null,
            CancellationToken cToken = default)
        {
            // The three filter lists go into one DataConfigAdditional. The sort items are copied
            // into a new list, and a null sortConfigData leaves DataSort null.
            DataConfigAdditional configAdditional = GetFilterOptionsDataConfigAdditional(allDataFilters, dataFilters, rlsFilters);
            configAdditional.DataSort = sortConfigData?.ToList();
            // Both handlers are picked by this handler's Type and handed to the composer together
            // with the context and services.
            var dashboardQueryHandler = DatabaseQueryHandlerFactory.CreateDatabaseQueryHandler(Type);
            var formulaHandler = DatabaseQueryHandlerFactory.CreateDatabaseFormulaHandler(Type);

            // The composer receives a single "categories" dimension that holds only the target
            // field, along with the filters, view options and the services it needs to build SQL.
            var queryComposer = new FilterOptionsValuesQueryComposer(new QueryComposerDataDTO()
            {
                DatabaseContext = DatabaseContext,
                DashboardQueryService = DashboardQueryService,
                FormulaExpressionsService = FormulaExpressionsService,
                FormulaFieldsService = FormulaFieldsService,
                DatabaseQueryHandler = dashboardQueryHandler,
                DatabaseFormulaHandler = formulaHandler,
                ApplicationDataContainer = ApplicationDataContainer,
                ApplicationId = applicationId,
                DataConfigs = GetFilterOptionsDataConfigs(targetDataSetField),
                DataConfigAdditional = configAdditional,
                Options = options,
                TraceEventsLogger = TraceEventsLogger,
                CancellationToken = cToken
            });

            // The cancellation token reaches the composer through the DTO, not as an argument to
            // this call.
            var cteQuery = await queryComposer.ComposeCteQueryAsync();

            // The trace scope wraps only execution, so composing time falls outside it; the scope
            // is disposed whether the query returns or throws.
            using (var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope<TraceEventsLog>(
                       "Execute GetFilterOptionValuesByFieldIdAsync query"))
            {
                // First throws InvalidOperationException when the field's DataSetId is not among
                // ApplicationDataContainer.DataSets. A direct dataset is read through
                // GetDataSourceQueryResult from the source; any other is read from the warehouse.
                // maxRows is passed as null either way.
                if (ApplicationDataContainer.DataSets.First(x => x.DataSetId == targetDataSetField.DataSetId).IsDirect)
                {
                    return await GetDataSourceQueryResult(
                        dataSource,
                        true,
                        cteQuery,
                        maxRows: null,
                        cToken: cToken);
                }

                return await GetDataWarehouseQueryResult(cteQuery, maxRows: null, cToken: cToken);
            }
        }

        /// <summary>
        /// Erzeugt das Result-QueryResult mit zu counted DistinctValues
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="targetDataSetField"></param>
        /// <param name="applicationId"></param>
        /// <param name="allDataFilters">Unveränderte Filter aller Widgets.</param>
        /// <param name="dataFilters">Mindestens nummerische Filter aller Widgets.</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<QueryResult> GetDistinctValuesCountByFieldIdAsync(
            DataSource dataSource,
            DataSetFieldDTO targetDataSetField,
            int applicationId,
            List<DataFilterGroup> allDataFilters,
            List<DataFilterGroup> dataFilters,
            List<DataFilterGroup> rlsFilters,
            FilterType? filterType,
            List<string> values,
            CancellationToken cToken = default)
        {
            // Only dataSource is checked here; a null targetDataSetField fails later, when its Id
            // or DataSetId is read.
            ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));

            var dashboardQueryHandler = DatabaseQueryHandlerFactory.CreateDatabaseQueryHandler(Type);
            var formulaHandler = DatabaseQueryHandlerFactory.CreateDatabaseFormulaHandler(Type);

            // Unlike the values composer, this composer also takes the filter type, the candidate
            // values and Settings, and it gets no view options or sort items.
            var queryComposer = new FilterOptionsCountQueryComposer(
                new QueryComposerDataDTO
                {
                    DatabaseContext = DatabaseContext,
                    DashboardQueryService = DashboardQueryService,
                    FormulaExpressionsService = FormulaExpressionsService,
                    FormulaFieldsService = FormulaFieldsService,
                    DatabaseQueryHandler = dashboardQueryHandler,
                    DatabaseFormulaHandler = formulaHandler,
                    ApplicationDataContainer = ApplicationDataContainer,
                    ApplicationId = applicationId,

                    DataConfigs = GetFilterOptionsDataConfigs(targetDataSetField),
                    DataConfigAdditional = GetFilterOptionsDataConfigAdditional(allDataFilters, dataFilters, rlsFilters),

                    TraceEventsLogger = TraceEventsLogger,
                    CancellationToken = cToken,
                },
                filterType,
                values,
                Settings
            );

            var cteQuery = await queryComposer.ComposeCteQueryAsync();

            // The direct flag is handed on to GetDataSourceQueryResult instead of choosing between
            // source and warehouse here, and no trace scope wraps this run.
            var isDirectDataset = ApplicationDataContainer.DataSets
                .First(x => x.DataSetId == targetDataSetField.DataSetId).IsDirect;

            return await GetDataSourceQueryResult(dataSource, isDirectDataset, cteQuery, maxRows: null, cToken: cToken);
        }

        /// <summary>
        /// Builds the config that the filter option composers read: the key "categories" maps to
        /// one dimensions config with a single field item, whose Id is the field id and whose Title
        /// is its ColumnAlias.
        /// </summary>
        private Dictionary<string, DataConfig> GetFilterOptionsDataConfigs(DataSetFieldDTO targetDataSetField)
        {
            var categoryConfig = new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>()
            {
                new(
                    ConfigValueType.field,
                    new DataConfigItemProperties
                    {
                        Id = targetDataSetField.Id,
                        Title = targetDataSetField.ColumnAlias
                    }
                )
            });

            return new Dictionary<string, DataConfig>
            {
                {
                    "categories",
                    categoryConfig
                }
            };
        }

        /// <summary>
        /// Wraps the three filter lists without copying them, so the composer works on the caller's
        /// list instances.
        /// </summary>
        private DataConfigAdditional GetFilterOptionsDataConfigAdditional(
            List<DataFilterGroup> allDataFilters,
            List<DataFilterGroup> dataFilters,
            List<DataFilterGroup> rlsFilters)
        {
            return new()
            {
                OriginalDataFilterGroups = allDataFilters,
                DataFilterGroups = dataFilters,
                RlsFilters = rlsFilters,
            };
        }

        /// <inheritdoc/>
        public async Task<QueryResult> GetPossibleFilterValuesByFieldIdAsync(
            DataSource dataSource,
            DataSetField targetDataSetField,
            int applicationId,
            List<DataFilterGroup> rlsFilters,
            List<string> values,
            CancellationToken cToken = default)
        {
            // The requested values become one "in" filter in a single AND group.
            // targetDataSetField.DataSet must be loaded for the direct check below.
            var dateFilterGroups = new List<DataFilterGroup>();
            // Values holds the caller's list as given, so an empty list still yields an "in"
            // filter with no values; the item reuses the field Id and ColumnAlias.
            var existingValuesFilter = new DataConfigItem(
                ConfigValueType.filter,
                new DataConfigItemProperties
                {
                    Id = targetDataSetField.Id,
                    FilterType = FilterType.@in,
                    Title = targetDataSetField.ColumnAlias,
                    Values = values,
                }
            );
            dateFilterGroups.Add(new DataFilterGroup()
            {
                DataFilters = new List<DataConfigItem>()
                {
                    existingValuesFilter,
                },
                JoinType = Core.Enums.JoinType.AND,
            });

            // The value filter group and the rlsFilters go in as separate lists, with limit and
            // offset both passed as 0.
            var query = await ConstructDistinctValuesByFieldIdQueryAsync(
                targetDataSetField,
                applicationId,
                dateFilterGroups,
                rlsFilters,
                limit: 0,
                offset: 0,
                cToken: cToken);

            using (var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope<TraceEventsLog>(
                       "Execute GetDistinctValuesByFieldIdAsync query"))
            {
                // The query always runs through GetDataSourceQueryResult; the dataset's IsDirect
                // flag is passed along rather than used to pick the warehouse path.
                return await GetDataSourceQueryResult(
                    dataSource,
                    targetDataSetField.DataSet.IsDirect,
                    query,
                    maxRows: null,
                    cToken: cToken);
            }
        }

        /// <summary>
        /// Counts the distinct values that both queries share. Each query is wrapped as a subquery,
        /// its field is projected through the common-type cast from
        /// GetCastToCommonTypeRepresentations, and the two projections are combined with INTERSECT
        /// inside a subquery aliased intersectQuery.
        /// </summary>
        public QueryBuilder ConstructIntersectQuery(DataSetField leftField, DataSetField rightField,
                                                    string leftQuery, string rightQuery)
        {
            var (leftSubQuery, rightSubQuery) = ExpressionBuilder.GetCastToCommonTypeRepresentations(leftField, rightField);
            var queryBuilder = new QueryBuilder(this);
            // The outer count names the left field's quoted ColumnAlias, so the intersected result
            // must expose a column under that name.
            queryBuilder.AddSelectElement($"{SqlPartsConstants.COUNT}({SqlPartsConstants.DISTINCT}({QuoteIdentifier(leftField.ColumnAlias)}))");
            queryBuilder.FromPart =
                $"{ExpressionBuilder.SubQuery($"{SqlPartsConstants.SELECT} {leftSubQuery} {SqlPartsConstants.FROM} {ExpressionBuilder.SubQuery(leftQuery, "leftQuery")} {SqlPartsConstants.INTERSECT} {SqlPartsConstants.SELECT} {rightSubQuery} {SqlPartsConstants.FROM} {ExpressionBuilder.SubQuery(rightQuery, "rightQuery")}", "intersectQuery")}";

            return queryBuilder;
        }

        /// <summary>
        /// Wraps baseQuery as a subquery aliased innerQuery and counts the distinct values of the
        /// field's quoted ColumnAlias, which the base query must therefore expose.
        /// </summary>
        public QueryBuilder ConstructCountDistinctQuery(DataSetField field, string baseQuery)
        {
            var queryBuilder = new QueryBuilder(this);
            queryBuilder.AddSelectElement($"{SqlPartsConstants.COUNT}({SqlPartsConstants.DISTINCT}({QuoteIdentifier(field.ColumnAlias)}))");
            queryBuilder.FromPart = $"{ExpressionBuilder.SubQuery(baseQuery, "innerQuery")}";
            return queryBuilder;
        }

        public QueryBuilder ConstructUnionAllQuery(IEnumerable<QueryBuilder> queryBuilders)
        {
            var queryBuilder = new QueryBuilder(this);
            queryBuilder.AddSelectElement("*");
            // Parameters of all builders are merged and de-duplicated with Distinct, which relies
            // on QueryParameter equality, so the combined query binds each parameter once.
            queryBuilder.QueryParameters.AddRange(
                queryBuilders.SelectMany(x => x.QueryParameters).Distinct().ToList());
            // Joins each builder's StringRepresentation with the UNIONALL keyword inside one pair
            // of parentheses: builders A and B give "(A UNIONALL B)" and a single builder gives
            // "(A)". An empty sequence makes Aggregate throw InvalidOperationException.
            queryBuilder.FromPart = "(" + queryBuilders.Select(q => q.StringRepresentation).Aggregate((l, r) => $"{l} {SqlPartsConstants.UNIONALL} {r}") + ")";

            return queryBuilder;
        }

        /// <summary>
        /// Replaces schemaName.tableName with the rows of queryResult by filling a temp-named table
        /// and renaming it over the target.
        /// </summary>
        public async Task SaveQueryResultToDbAsync(QueryResult queryResult, string schemaName, string tableName,
                                                   CancellationToken cToken = default)
        {
            var connectionString = GetDataWarehouseConnectionString();
            var connection = CreateConnection(connectionString);
            try
            {
                // The schema is created with an existence check while the connection is still
                // closed.
                await CreateSchemaAsync(connection, schemaName, true);
                // The timeout grows with the row count: for example 2,000 rows give 300 + 2000 /
                // 400 = 305 seconds.
                var timeoutSeconds = GetReloadingCommandsTimeoutSeconds(queryResult.QueryData.QueryResult.Count);
                // The new string is set before OpenAsync below, so the opened connection carries
                // the raised timeout; the base GetUpdatedConnectionString does not read
                // schemaName.
                connection.ConnectionString = GetUpdatedConnectionString(connectionString, schemaName, timeoutSeconds);
                // Rows go into the temp-named table first, and the real table is dropped and
                // replaced only after the insert succeeds, so a failed load leaves the previous
                // table in place.
                var tempStorageTableName = NamingHelper.GetTempTableName(tableName);
                var fullTableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableName);
                var fullTempTableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tempStorageTableName);
                await connection.OpenAsync(cToken);

                // Any table already holding the temp name is dropped first so the CREATE below
                // does not collide with it.
                await ExecuteNonQueryAsync(connection, GetDropTableQuery(fullTempTableName, checkExistence: true),
                                           cToken);

                // Columns come from FieldData with Min and Max cleared by GetCreateTableQuery, and
                // the MERGE_TREE engine constant is passed along.
                await ExecuteNonQueryAsync(
                    connection,
                    GetCreateTableQuery(fullTempTableName, queryResult.QueryData.FieldData, engine: Constants.MERGE_TREE),
                    cToken);
                // All rows go in one INSERT ... VALUES statement, one parenthesised tuple per row
                // joined by ", ".
                await ExecuteNonQueryAsync(
                    connection,
                    GetInsertValuesQuery(
                        fullTempTableName,
                        string.Join(", ",
                                    GetInsertedValueTupleStrings(queryResult.QueryData))),
                    cToken
                );
                // The target is dropped only at this point, so it stays readable until the new
                // data is fully loaded; between this drop and the rename it does not exist.
                await ExecuteNonQueryAsync(connection, GetDropTableQuery(fullTableName, checkExistence: true), cToken);

                await ExecuteNonQueryAsync(connection, GetRenameTableQuery(fullTempTableName, tableName), cToken);
            }
            catch (TokenMissingException)
            {
                // TokenMissingException passes through unwrapped. Every other failure,
                // cancellation included, becomes SqlLoadException with the original as its inner
                // exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new SqlLoadException(ex.Message, ex);
            }
            finally
            {
                // The connection was created in this method, so it is disposed here on success and
                // on failure alike.
                await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Same-schema overload: schemaName serves as both source and target schema.
        /// </summary>
        public Task DuplicateTableAsync(string schemaName, string originalTableName, string duplicateTableName,
                                        bool isNeedCopyData = false, CancellationToken cToken = default)
        {
            return DuplicateTableAsync(schemaName, schemaName, originalTableName, duplicateTableName, isNeedCopyData,
                                       cToken);
        }

        /// <summary>
        /// Recreates target as an empty copy of the source's structure and, when isNeedCopyData is
        /// true, fills it with INSERT ... SELECT from the source. Any failure, including the row
        /// count query, is wrapped in SqlLoadException.
        /// </summary>
        public virtual async Task DuplicateTableAsync(string sourceSchemaName, string targetSchemaName,
                                              string originalTableName, string duplicateTableName,
                                              bool isNeedCopyData = false, CancellationToken cToken = default)
        {
            var source = QuoteIdentifier(sourceSchemaName) + "." + QuoteIdentifier(originalTableName);
            var target = QuoteIdentifier(targetSchemaName) + "." + QuoteIdentifier(duplicateTableName);
            try
            {
                var recordsAmountQuery = $"{SqlPartsConstants.SELECT} {SqlPartsConstants.COUNT}(*) {SqlPartsConstants.FROM} {source}";
                // The COUNT(*) result comes back as text. Single on the rows and on the row's
                // values throws unless there is exactly one cell, and long.Parse turns that cell
                // into the record count used for the timeout.
                var recordsAmount = long.Parse(
                    (await GetDataWarehouseQueryResult(new QueryBuilder(this, recordsAmountQuery), maxRows: null, cToken: cToken))
                    .QueryData.QueryResult.Single().Value.Single());
                var timeoutSeconds = GetReloadingCommandsTimeoutSeconds(recordsAmount);
                // The connection string is built for the source schema name with the computed
                // Timeout.
                var connectionString = GetUpdatedConnectionString(GetDataWarehouseConnectionString(), sourceSchemaName,
                                                                  timeoutSeconds);
                var connection = CreateConnection(connectionString);
                try
                {
                    await connection.OpenAsync(cToken);
                    // CREATE DATABASE IF NOT EXISTS makes sure the target schema exists before the
                    // table is created in it.
                    var createQuery = $"{SqlPartsConstants.CREATE} {SqlPartsConstants.DATABASE} {SqlPartsConstants.IF_NOT_EXISTS} {QuoteIdentifier(targetSchemaName)}";
                    await ExecuteNonQueryAsync(connection, createQuery, cToken);
                    // An existing target table is dropped, so duplicating onto a name that already
                    // exists replaces that table.
                    await ExecuteNonQueryAsync(connection, GetDropTableQuery(target, checkExistence: true), cToken);
                    await ExecuteNonQueryAsync(connection,
                                               GetDuplicateTableWithoutDataQuery(source, target),
                                               cToken);
                    // Without isNeedCopyData the target stays empty, with only the source's
                    // structure.
                    if (isNeedCopyData)
                    {
                        var selectQuery = ExpressionBuilder.GetSelectAllQuery(source);
                        await ExecuteNonQueryAsync(connection, GetInsertSelectQuery(target, selectQuery), cToken);
                    }
                }
                finally
                {
                    // The inner finally disposes the connection before the outer catch wraps the
                    // error.
                    await connection.DisposeAsync();
                }
            }
            catch (Exception e)
            {
                throw new SqlLoadException(e.Message, e);
            }
        }

        /// <summary>
        /// Runs INSERT INTO schemaName.tableName followed by query, so query has to be a SELECT
        /// whose columns fit the target table.
        /// </summary>
        public async Task InsertQueryToTableAsync(
            string schemaName,
            string tableName,
            string query,
            List<QueryParameter>? queryParameters = null,
            CancellationToken cToken = default)
        {
            var connectionString = GetDataWarehouseConnectionString();
            var connection = CreateConnection(connectionString);
            try
            {
                await connection.OpenAsync(cToken);

                // A null or empty parameter list takes the plain overload, which never looks at
                // Type; a non-empty list goes through the dialect parameter mapper.
                if (queryParameters is not null && queryParameters.Count > 0)
                {
                    await this.ExecuteNonQueryAsync(
                        connection,
                        GetInsertSelectQuery(QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableName), query),
                        queryParameters: queryParameters.ToArray(),
                        cToken: cToken);
                }
                else
                {
                    await ExecuteNonQueryAsync(
                        connection,
                        GetInsertSelectQuery(QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableName), query),
                        cToken: cToken);
                }
            }
            catch (Exception ex)
            {
                // Mapper errors, such as an unsupported warehouse type, are also wrapped here as
                // SqlLoadException.
                throw new SqlLoadException(ex.Message, ex);
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Both names go unchanged into GetRenameTableQuery with no schema argument, so the caller
        /// must pass them already qualified and quoted as the dialect needs.
        /// </summary>
        public async Task RenameTableAsync(string oldFullName, string newFullName, CancellationToken cToken = default)
        {
            var connectionString = GetDataWarehouseConnectionString();
            var connection = CreateConnection(connectionString);
            try
            {
                await connection.OpenAsync(cToken);
                await ExecuteNonQueryAsync(connection, GetRenameTableQuery(oldFullName, newFullName),
                                           cToken);
            }
            catch (Exception ex)
            {
                throw new SqlLoadException(ex.Message, ex);
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Quotes the schema and both table names and keeps the table in the same schema: schema s,
        /// old a and new b give quoted s.a renamed to quoted s.b.
        /// </summary>
        public Task RenameTableAsync(string schemaName, string oldTableName, string newTableName,
                                     CancellationToken cToken = default)
        {
            var fullOldTableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(oldTableName);
            var newTableWithSchema = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(newTableName);
            return RenameTableAsync(fullOldTableName, newTableWithSchema, cToken);
        }

        /// <summary>
        /// The base version writes only the Timeout key, as a string of seconds, through the
        /// builder from CreateConnectionStringBuilder; databaseName is not read here.
        /// </summary>
        protected virtual string GetUpdatedConnectionString(string connectionString, string databaseName, int timeout)
        {
            var connectionStringBuilder = CreateConnectionStringBuilder(connectionString);
            connectionStringBuilder["Timeout"] = timeout.ToString();
            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Opens the connection only if it is closed, and closes it in the finally only in that
        /// case, so a connection the caller opened stays open. Parameters are bound only when the
        /// array is non-empty.
        /// </summary>
        protected async Task ExecuteNonQueryAsync(DbConnection connection, string query, QueryParameter[] queryParameters,
                                                  CancellationToken cToken = default)
        {
            bool connectionWasClosed = connection.State == System.Data.ConnectionState.Closed;
            if (connectionWasClosed)
            {
                await connection.OpenAsync(cToken);
            }

            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = query;

            try
            {
                if (queryParameters.Any())
                {
                    // PostgreSQL gets Npgsql parameters and ClickHouse gets ClickHouse client
                    // parameters; any other Type throws before the command runs. If the cast with
                    // as yields null, no parameters are added and the command still runs.
                    switch (Type)
                    {
                        case DataSourceType.PostgreSQL:
                            var postgreMapper = new PostgreQueryParameterMapper();
                            (cmd as NpgsqlCommand)?.Parameters.AddRange(postgreMapper.CreateMap(queryParameters));
                            break;
                        case DataSourceType.Clickhouse:
                            var clickhouseMapper = new ClickhouseSqlQueryParameterMapper();
                            (cmd as ClickHouse.Client.ADO.ClickHouseCommand)?.Parameters.AddRange(clickhouseMapper.CreateMap(queryParameters));
                            break;
                        default: throw new InvalidOperationException("Unsupported DWH type.");
                    }
                }

                await cmd.ExecuteNonQueryAsync(cToken);
            }
            finally
            {
                if (connectionWasClosed)
                {
                    await connection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Same open-if-closed handling as the parameter overload, without any parameter binding.
        /// </summary>
        protected async Task ExecuteNonQueryAsync(DbConnection connection, string query,
                                                  CancellationToken cToken = default)
        {
            bool connectionWasClosed = connection.State == System.Data.ConnectionState.Closed;
            if (connectionWasClosed)
            {
                await connection.OpenAsync(cToken);
            }

            var cmd = connection.CreateCommand();
            cmd.CommandText = query;

            await cmd.ExecuteNonQueryAsync(cToken);

            if (connectionWasClosed)
            {
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Turns a row count into a command timeout in seconds. For example, 1,000 records give
        /// 1000 / 400 = 2 extra seconds, so 302; 400 or fewer records, zero and negative counts
        /// included, give 300.
        /// </summary>
        protected int GetReloadingCommandsTimeoutSeconds(long numberOfRecords)
        {
            var result = 300;
            // for each full 400 records +1 second additional timeout
            if (numberOfRecords > 400)
            {
                var timeoutIncreaseValue = numberOfRecords / 400;
                // Capping the increase at int.MaxValue - result keeps the cast and the addition
                // from overflowing for huge counts.
                result += (int)Math.Min(timeoutIncreaseValue, int.MaxValue - result);
            }

            // The result never exceeds 86400; that cap is reached from 34,440,000 records up,
            // where 300 + 86100 = 86400.
            return Math.Min(86400, result);
        }

        /// <summary>
        /// Drops tableName from each listed schema with IF EXISTS; Distinct keeps a schema named
        /// twice from being dropped twice. Because schemas comes after the optional cToken, callers
        /// that list schemas positionally have to pass a token first.
        /// </summary>
        protected async Task DropTableFromSchemasIfExistsAsync(DbConnection connection, string tableName,
                                                               CancellationToken cToken = default,
                                                               params string[] schemas)
        {
            var uniqueSchemas = schemas.Distinct();
            foreach (var schema in uniqueSchemas)
            {
                await ExecuteNonQueryAsync(connection,
                                           GetDropTableQuery(QuoteIdentifier(schema) + "." + QuoteIdentifier(tableName),
                                                             checkExistence: true), cToken);
            }
        }

        /// <summary>
        /// Drops one table on a fresh warehouse connection and, on request, has
        /// CheckAndDeleteEmptyStorageSchemaAsync remove the schema if it is now empty. Errors are
        /// logged with the table name and rethrown unchanged, not wrapped.
        /// </summary>
        public async Task DeleteDataWarehouseTableAsync(
            string databaseSchema,
            string tableName,
            bool needDeleteEmptyDatabaseSchema = false,
            CancellationToken cToken = default)
        {
            var tableSchema = ExpressionBuilder.Field(databaseSchema) + "." + QuoteIdentifier(tableName);
            using var dwhConnection = GetDataWarehouseConnection();
            await dwhConnection.OpenAsync(cToken);
            using var command = dwhConnection.CreateCommand();
            try
            {
                var query = GetDropTableQuery(tableSchema, checkExistence: true);
                command.CommandText = query;

                await command.ExecuteNonQueryAsync(cToken);
                if (needDeleteEmptyDatabaseSchema)
                    await CheckAndDeleteEmptyStorageSchemaAsync(databaseSchema, cToken);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error while dropping table {TableSchema}.", tableSchema);
                throw;
            }
            finally
            {
                // CloseAsync runs here, and the using declarations dispose the command and the
                // connection when the method ends.
                await dwhConnection.CloseAsync();
            }
        }

        /// <summary>
        /// FirstAsync throws InvalidOperationException when no EtlTable has that id.
        /// </summary>
        public virtual async Task DeleteDataWarehouseEtlTableStorageAsync(int etlTableId, CancellationToken cToken = default)
        {
            var etlTable = await DatabaseContext.EtlTables.FirstAsync(x => x.Id == etlTableId, cToken);

            await DeleteDataWarehouseEtlTableStorageAsync(etlTable, cToken);
        }

        /// <summary>
        /// A Folder data source loses all of its folder storage tables over one shared connection.
        /// Any other source loses the EtlTable's own table and the data source's preliminary temp
        /// table, each followed by an empty-schema cleanup.
        /// </summary>
        public virtual async Task DeleteDataWarehouseEtlTableStorageAsync(EtlTable etlTable, CancellationToken cToken = default)
        {
            int dataSourceId = EtlHelper.GetDataSourceId(etlTable);

            // The folder test reads DataSourceType from the database, not the DataSource
            // navigation on etlTable.
            var isDatasourceTableFolderCategory =
                await DatabaseContext.DataSources.AnyAsync(dSource => dSource.Id == dataSourceId &&
                                                                      dSource.DataSourceType == DataSourceType.Folder, cToken);

            if (isDatasourceTableFolderCategory)
            {
                var dwhConnection = GetDataWarehouseConnection();

                try
                {
                    await dwhConnection.OpenAsync(cToken);
                    await DeleteDataWarehouseFolderEtlTableStorageAsync(dwhConnection, etlTable, cToken);
                }
                finally
                {
                    await dwhConnection.DisposeAsync();
                }
            }
            else
            {
                // The storage schema comes from DwhSchemasProvider by EtlTable id, and the temp
                // table is named from the data source id with isPreliminary true.
                var dataSetSchemaName = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
                var dataSetTableName = DwhTableNameHelper.GetEtlTableName(etlTable);
                await DeleteDataWarehouseTableAsync(dataSetSchemaName, dataSetTableName, needDeleteEmptyDatabaseSchema: true, cToken);
                var tempTableScheme = await DwhSchemasProvider.GetTempTableSchemaName(cToken);
                var tempDatasourceTableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary: true);
                await DeleteDataWarehouseTableAsync(tempTableScheme, tempDatasourceTableName, needDeleteEmptyDatabaseSchema: true, cToken);
            }
        }

        /// <summary>
        /// Drops the EtlTable's table and its load temp table from the storage schema, then four
        /// tables from the folder temp schema: two from GetDwhTableName, with and without
        /// isPreliminary, and two from GetTempTableName, for non-preliminary and preliminary loads.
        /// One command object is reused with new text for each drop.
        /// </summary>
        private async Task DeleteDataWarehouseFolderEtlTableStorageAsync(DbConnection connection, EtlTable etlTable, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
            ArgumentNullException.ThrowIfNull(connection, nameof(connection));

            // Both variables live outside the try so the catch can log the last table attempted;
            // the first failure stops the remaining drops.
            string? tableName = null;
            string? dropTableQuery = null;
            try
            {
                var schemaName = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
                var cmd = connection.CreateCommand();
                foreach (var tableSuffix in new[] { DwhTableNameHelper.GetEtlTableName(etlTable), NamingHelper.GetDatasetLoadTempTableName(etlTable.Id) })
                {
                    tableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(tableSuffix);
                    dropTableQuery = GetDropTableQuery(tableName, checkExistence: true);
                    cmd.CommandText = dropTableQuery;
                    await cmd.ExecuteNonQueryAsync(cToken);
                }

                schemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
                // folderType holds the value from EtlHelper.GetDataSourceId and is passed to
                // GetDwhTableName together with the EtlTable id.
                var folderType = EtlHelper.GetDataSourceId(etlTable);

                var folderTempTableNames = new[]
                {
                    DwhTableNameHelper.GetDwhTableName(folderType, (etlTable).Id),
                    DwhTableNameHelper.GetDwhTableName(folderType, etlTable.Id, isPreliminary: true),
                    DwhTableNameHelper.GetTempTableName(etlTable, isPreliminaryLoad: false),
                    DwhTableNameHelper.GetTempTableName(etlTable, isPreliminaryLoad: true)
                };
                foreach (var folderTempTableName in folderTempTableNames)
                {
                    tableName = QuoteIdentifier(schemaName) + "." + QuoteIdentifier(folderTempTableName);
                    dropTableQuery = GetDropTableQuery(tableName, checkExistence: true);
                    cmd.CommandText = dropTableQuery;
                    await cmd.ExecuteNonQueryAsync(cToken);
                }
            }
            catch (Exception ex)
            {
                // Both logged values are null when the failure came from resolving the schema name
                // before any drop started.
                Logger.LogError(ex, "Error while dropping table \"{TableName}\". Query: {DropTableQuery}", tableName,
                            dropTableQuery);
                throw;
            }
        }

        /// <summary>
        /// Accepts only Folder data sources. Each DataSet in dataSource.DataSets is cleared on the
        /// caller's connection, so DataSets must be loaded, and a failure on one dataset stops the
        /// rest.
        /// </summary>
        protected virtual async Task DeleteDataWarehouseFolderDataSourceStorageAsync(DbConnection connection, DataSource dataSource, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
            ArgumentNullException.ThrowIfNull(connection, nameof(connection));

            if (dataSource.DataSourceType != DataSourceType.Folder)
            {
                throw new ArgumentException($"The method {nameof(DeleteDataWarehouseFolderDataSourceStorageAsync)} is applicable only for {DataSourceType.Folder} Datasource category", nameof(dataSource));
            }

            foreach (var dataSet in dataSource.DataSets)
            {
                await DeleteDataWarehouseFolderEtlTableStorageAsync(connection, dataSet, cToken);
            }
        }

        /// <summary>
        /// Returns the etl table storage schema name for the specific <see cref="EtlTable"/> object.
        /// </summary>
        /// <param name="etlTable">Instance of <see cref="EtlTable"/> for which schema name is retrieved.</param>
        /// <returns>Technical name of <see cref="EtlTable"/> storage schema (database).</returns>
        protected string GetEtlLoadingDestinationSchema(EtlTable etlTable)
        {
            // Pattern matching also accepts subclasses of DataSet and SectionAccessTable; any
            // other EtlTable type throws NotSupportedException.
            return etlTable switch
            {
                DataSet _ => Settings.DatabaseSettings.DataWarehouse.Sources.All.SchemaName,
                SectionAccessTable => Settings.DatabaseSettings.DataWarehouse.SectionAccessTablesSchemaName,
                _ => throw new NotSupportedException($"{nameof(GetEtlLoadingDestinationSchema)} is not implemented for class {etlTable.GetType()}"),
            };
        }

        /// <summary>
        /// Compares typeof(T) exactly, so unlike the instance overload, a subclass of DataSet or
        /// SectionAccessTable throws NotSupportedException.
        /// </summary>
        protected string GetEtlLoadingDestinationSchema<T>()
        {
            if (typeof(T) == typeof(DataSet))
            {
                return Settings.DatabaseSettings.DataWarehouse.Sources.All.SchemaName;
            }

            if (typeof(T) == typeof(SectionAccessTable))
            {
                return Settings.DatabaseSettings.DataWarehouse.SectionAccessTablesSchemaName;
            }

            throw new NotSupportedException($"{nameof(GetEtlLoadingDestinationSchema)} is not implemented for class {typeof(T)}");
        }

        /// <summary>
        /// Stores destinationDatabaseName as the EtlTable's DwhSchema parameter and, for
        /// Folder-category data sources, also as FolderDatasetTempTableSchema, then saves once so
        /// both parameters are written together.
        /// </summary>
        protected async Task SetEtlTableLocationSchemaParameterAsync(EtlTable etlTable, string destinationDatabaseName, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
            ArgumentException.ThrowIfNullOrEmpty(destinationDatabaseName, nameof(destinationDatabaseName));

            await SetNewLocationParameterValueAsync(etlTable, "DwhSchema", destinationDatabaseName, cToken);

            var datasourceId = EtlHelper.GetDataSourceId(etlTable);
            // The data source is loaded only when the navigation is unset; FirstAsync throws if
            // the id is unknown.
            etlTable.DataSource ??= await DatabaseContext.DataSources.FirstAsync(x => x.Id == datasourceId, cToken);

            if (etlTable.DataSource.Category == DataSourceCategory.Folder)
            {
                await SetNewLocationParameterValueAsync(etlTable, "FolderDatasetTempTableSchema",
                    destinationDatabaseName, cToken);
            }

            await DatabaseContext.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// Compares the new schema with the data source's default storage schema, both passed
        /// through ExpressionBuilder.Field. An existing parameter with a different, non-default
        /// value is updated; a missing parameter with a non-default value is added through the
        /// EtlTable's parameter factory. When the new value equals the default, neither branch
        /// writes anything, and nothing is saved here: the caller saves.
        /// </summary>
        private async Task SetNewLocationParameterValueAsync(EtlTable etlTable, string locationParameterName,
            string newSchemaLocation, CancellationToken cToken)
        {
            var dataSetLocationSchemaParameter = await DatabaseContext.EtlTableParameters.FirstOrDefaultAsync(
                dsp => dsp.EtlTableId == etlTable.Id && dsp.Name == locationParameterName, cToken);
            bool isSchemaParameterExists = dataSetLocationSchemaParameter != null;
            var datasourceId = EtlHelper.GetDataSourceId(etlTable);

            var isNewLocationMatchDefaultSchemaLocation = ExpressionBuilder.Field(newSchemaLocation) == ExpressionBuilder.Field(await DwhSchemasProvider.GetDefaultEtlTableStorageSchemaNameAsync(datasourceId, cToken));

            // The stored Value is compared with newSchemaLocation as raw strings, while the
            // default check compares their Field forms.
            if (isSchemaParameterExists && newSchemaLocation != dataSetLocationSchemaParameter!.Value &&
                !isNewLocationMatchDefaultSchemaLocation)
            {
                dataSetLocationSchemaParameter.Value = newSchemaLocation;
                DatabaseContext.Update(dataSetLocationSchemaParameter);
            }
            else if (!isSchemaParameterExists && !isNewLocationMatchDefaultSchemaLocation)
            {
                var factory = EtlHelper.GetEtlTableParameterFactory(etlTable);
                await DatabaseContext.EtlTableParameters.AddAsync(factory.Create(etlTable.Id, locationParameterName, newSchemaLocation), cToken);
            }
        }

        /// <summary>
        /// Points the DWH_SCHEME_NAME and FILE_TEMP_TABLE_DWH_SCHEME_NAME parameters of a
        /// file-category data source at destinationSchema. Id 0 throws ArgumentException, an
        /// unknown id throws KeyNotFoundException, and non-file categories return without changes.
        /// </summary>
        protected async Task SetDatasourceLocationSchemaParameterAsync(int datasourceId, string destinationSchema, CancellationToken cToken = default)
        {
            if (datasourceId == 0)
            {
                throw new ArgumentException("Parameter must be non-negative value", nameof(datasourceId));
            }

            ArgumentException.ThrowIfNullOrEmpty(destinationSchema, nameof(destinationSchema));

            var datasource = await DatabaseContext.DataSources.FirstOrDefaultAsync(ds => ds.Id == datasourceId, cToken) ??
                             throw new KeyNotFoundException($"Cannot find datasource with id = {datasourceId}");

            if (!datasource.Category.IsFileSourceCategory())
            {
                return;
            }

            // Both parameter names get the same value. If neither exists, nothing is updated,
            // though SaveChangesAsync still runs.
            var parameters = await DatabaseContext.DataSourceParameters.Where(dsp => dsp.DataSourceId == datasourceId &&
                (dsp.Name == DataSourceParametersConstants.DWH_SCHEME_NAME || dsp.Name == DataSourceParametersConstants.FILE_TEMP_TABLE_DWH_SCHEME_NAME))
                .ToListAsync(cToken);

            foreach (var parameter in parameters)
            {
                parameter.Value = destinationSchema;
                DatabaseContext.DataSourceParameters.Update(parameter);
            }

            await DatabaseContext.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// Moves the data source temp table first, then the folder EtlTable temp table, into
        /// destinationSchema, loading the data source when the navigation is unset.
        /// FirstOrDefaultAsync gives null for an unknown id, which MoveDatasourceTempTableAsync
        /// then rejects with ArgumentNullException.
        /// </summary>
        protected async Task MoveTempTablesAsync(DbConnection dwhConnection, EtlTable etlTable, string destinationSchema, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dwhConnection, nameof(dwhConnection));
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
            ArgumentException.ThrowIfNullOrEmpty(destinationSchema, nameof(destinationSchema));

            int dataSourceId = EtlHelper.GetDataSourceId(etlTable);
            etlTable.DataSource ??= await DatabaseContext.DataSources.FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken);

            await MoveDatasourceTempTableAsync(dwhConnection, etlTable.DataSource, destinationSchema, cToken);
            await MoveFolderEtlTableTempTableAsync(dwhConnection, etlTable, destinationSchema, cToken);
        }

        /// <summary>
        /// Only file-category data sources have a temp table moved. After the move,
        /// CheckAndDeleteEmptyStorageSchemaAsync removes the old schema if nothing else remains in
        /// it.
        /// </summary>
        private async Task MoveDatasourceTempTableAsync(DbConnection dwhConnection, DataSource datasource, string destinationSchema, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dwhConnection, nameof(dwhConnection));
            ArgumentNullException.ThrowIfNull(datasource, nameof(datasource));
            ArgumentException.ThrowIfNullOrEmpty(destinationSchema, nameof(destinationSchema));

            if (!datasource.Category.IsFileSourceCategory())
            {
                return;
            }

            var currentSchema = await DwhSchemasProvider.GetTempTableSchemaNameAsync(datasource, cToken);

            var tempTableName = NamingHelper.GetFileDatasourceTempTableName(datasource.Id);
            await MoveTableAsync(dwhConnection, tempTableName, currentSchema, destinationSchema, cToken);
            await CheckAndDeleteEmptyStorageSchemaAsync(currentSchema, cToken);
        }

        /// <summary>
        /// Handles only Folder-category data sources. The table named from the data source id and
        /// EtlTable id is moved out of the folder temp schema, and that schema is then dropped if
        /// empty.
        /// </summary>
        private async Task MoveFolderEtlTableTempTableAsync(DbConnection dwhConnection, EtlTable etlTable, string destinationSchema, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dwhConnection, nameof(dwhConnection));
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
            ArgumentException.ThrowIfNullOrEmpty(destinationSchema, nameof(destinationSchema));

            int dataSourceId = EtlHelper.GetDataSourceId(etlTable);
            etlTable.DataSource ??= await DatabaseContext.DataSources.FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken);

            if (etlTable.DataSource.Category != DataSourceCategory.Folder)
            {
                return;
            }

            var currentSchema = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            await MoveTableAsync(dwhConnection, DwhTableNameHelper.GetDwhTableName(dataSourceId, etlTable.Id),
                currentSchema, destinationSchema, cToken);
            await CheckAndDeleteEmptyStorageSchemaAsync(currentSchema, cToken);
        }

        /// <summary>
        /// Returns early when both schema names are equal as given, before any normalization;
        /// otherwise the names go through ExpressionBuilder.Field and the move statement depends on
        /// Type.
        /// </summary>
        protected async Task MoveTableAsync(DbConnection dwhConnection, string tableName,
            string currentLocationSchema, string destinationSchema, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dwhConnection, nameof(dwhConnection));
            ArgumentException.ThrowIfNullOrEmpty(destinationSchema, nameof(destinationSchema));
            ArgumentException.ThrowIfNullOrEmpty(currentLocationSchema, nameof(currentLocationSchema));
            ArgumentException.ThrowIfNullOrEmpty(tableName, nameof(tableName));

            if (currentLocationSchema == destinationSchema)
            {
                return;
            }

            tableName = ExpressionBuilder.Field(tableName);
            currentLocationSchema = ExpressionBuilder.Field(currentLocationSchema);
            destinationSchema = ExpressionBuilder.Field(destinationSchema);
            var currentTableLocation = QuoteIdentifier(currentLocationSchema) + "." + tableName;
            var dwhCmd = dwhConnection.CreateCommand();

            try
            {
                // PostgreSQL moves the table with ALTER TABLE ... SET SCHEMA and keeps its name;
                // ClickHouse renames it to destination.table. Any other type throws
                // InvalidOperationException before anything runs, and the finally still disposes
                // the command.
                dwhCmd.CommandText = Type switch
                {
                    DataSourceType.PostgreSQL => $"{SqlPartsConstants.ALTER_TABLE} {currentTableLocation} {SqlPartsConstants.SET_SCHEMA} {destinationSchema}",
                    DataSourceType.Clickhouse => $"{SqlPartsConstants.RENAME_TABLE} {currentTableLocation} {SqlPartsConstants.TO} {destinationSchema}.{tableName}",
                    _ => throw new InvalidOperationException("Unsupported DWH type got."),
                };
                await dwhCmd.ExecuteNonQueryAsync(cToken);
            }
            finally
            {
                await dwhCmd.DisposeAsync();
            }
        }

        /// <summary>
        /// With checkExistence false the CREATE runs unconditionally; with true it runs only when
        /// DatabaseExistsAsync finds no row.
        /// </summary>
        protected virtual async Task CreateDatabaseAsync(DbConnection connection, string databaseName, bool checkExistence = false)
        {
            if (!checkExistence || !await DatabaseExistsAsync(databaseName))
                await ExecuteNonQueryAsync(connection, GetCreateDatabaseQuery(databaseName));
        }

        /// <summary>
        /// Runs through GetDataWarehouseQueryResult, not on any connection the caller holds, and
        /// passes no cancellation token.
        /// </summary>
        protected async Task<bool> DatabaseExistsAsync(string databaseName)
        {
            var checkDbQueryStatement = GetSelectDatabaseQuery(databaseName);
            var queryBuilder = new QueryBuilder(this, checkDbQueryStatement);
            return (await GetDataWarehouseQueryResult(queryBuilder, null)).QueryData.QueryResult.Count > 0;
        }

        /// <summary>
        /// Builds CREATE TABLE, optionally IF NOT EXISTS, followed by name(col type, ...). Each
        /// field is copied with Min and Max set to null, which leaves the caller's list untouched.
        /// The engine parameter is not read in this base version.
        /// </summary>
        protected virtual string GetCreateTableQuery(string tableName, List<QueryFieldData> fieldData,
                                                     bool checkExistence = false,
                                                     string? engine = Constants.MERGE_TREE)
        {

            string createTable =
                $"{SqlPartsConstants.CREATE} {SqlPartsConstants.TABLE}{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(tableName)}";

            var getTableDataNoMinNoMax = fieldData.Select(data =>
            {
                return new QueryFieldData(data)
                {
                    Min = null,
                    Max = null,
                };
            }).ToList();

            var fieldDescriptions = GetTableColumnDescriptions(getTableDataNoMinNoMax);
            return createTable + "(" + string.Join(", ", fieldDescriptions) + ")";
        }

        protected List<string> GetTableColumnDescriptions(List<QueryFieldData> fieldData)
        {
            List<string> result = new();
            foreach (var column in fieldData)
            {
                // A null or empty alias falls back to ColumnName: alias "" with name amount gives
                // the quoted amount column followed by its SQL type.
                var columnAlias = string.IsNullOrEmpty(column.ColumnAlias) ? column.ColumnName : column.ColumnAlias;
                var columnDescription =
                    $"{QuoteIdentifier(columnAlias)} {GetSqlDataType(column.DataType, column.Nullable, column.Min, column.Max)}";
                result.Add(columnDescription);
            }

            return result;
        }

        protected string GetCreateDatabaseQuery(string databaseName)
                => $"{SqlPartsConstants.CREATE} {SqlPartsConstants.DATABASE} {QuoteIdentifier(databaseName)}";

        protected string GetDropTableQuery(string tableName, bool checkExistence = false)
            => GetDropQuery("TABLE", tableName, checkExistence);

        protected string GetDropQuery(string entityType, string entityName, bool checkExistence = false)
        {
            // Every caller passes a name already quoted as schema.table; quoting it again made one
            // identifier of the whole text, so the DROP never found the table.
            return $"{SqlPartsConstants.DROP} {entityType}{(checkExistence ? " IF EXISTS" : string.Empty)} {entityName}";
        }

        protected string GetInsertValuesQuery(string tableName, string values)
            => $"{SqlPartsConstants.INSERT} {SqlPartsConstants.INTO} {QuoteIdentifier(tableName)} {SqlPartsConstants.VALUES} {values}";

        protected string GetInsertSelectQuery(string tableName, string selectQuery)
            => $"{SqlPartsConstants.INSERT} {SqlPartsConstants.INTO} {QuoteIdentifier(tableName)} {selectQuery}";

        /// <summary>
        /// Each row of QueryResult becomes one "(v1, v2, ...)" tuple, with values prepared by
        /// ExpressionBuilder against FieldData; rows follow the dictionary's enumeration order.
        /// </summary>
        protected virtual List<string> GetInsertedValueTupleStrings(QueryData queryData)
            => queryData.QueryResult.Values.Select(s
                => "(" + string.Join(", ",
                                     ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, s)) +
                   ")").ToList();

        /// <summary>
        /// Returns the EtlTable's FILE_NAME and, when that file lies outside the data source's
        /// FILE_NAME folder, rewrites it to the same file name inside that folder. For example,
        /// folder /data/in and file /data/old/a.csv give the relative path ../old/a.csv, so the
        /// value becomes /data/in/a.csv. The change is set on the tracked entity and on the
        /// in-memory list, but this method does not save it.
        /// </summary>
        protected async Task<string> SyncFolderEtlTableFileNameParameterAsync(EtlTable etlTable, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(etlTable);

            var parameters = await DatabaseContext.EtlTableParameters
                .Where(x => x.EtlTableId == etlTable.Id)
                .ToListAsync(cToken);
            var fileName = parameters.GetValue(DataSetParametersConstants.FILE_NAME);
            int dataSourceId = EtlHelper.GetDataSourceId(etlTable);

            // FirstAsync throws if the data source has no FILE_NAME parameter.
            var sourceFolderPath = await DatabaseContext.DataSourceParameters.Where(p => p.Name == DataSourceParametersConstants.FILE_NAME && p.DataSourceId == dataSourceId)
                .Select(p => p.Value).FirstAsync(cToken);

            // GetFullPath resolves relative paths against the current directory and collapses .
            // and .. segments before the paths are compared.
            var normalizedFileName = Path.GetFullPath(fileName);
            var normalizedSourceFolderPath = Path.GetFullPath(sourceFolderPath);
            var relativePath = Path.GetRelativePath(normalizedSourceFolderPath, normalizedFileName);

            if (relativePath.StartsWith("..", StringComparison.Ordinal))
            {
                var paramDto = parameters.First(x => x.Name == DataSetParametersConstants.FILE_NAME);
                var parameter = await DatabaseContext.EtlTableParameters.FirstAsync(
                    x => x.Name == DataSetParametersConstants.FILE_NAME && x.EtlTableId == etlTable.Id, cToken);

                var actualFileName = Path.GetFileName(normalizedFileName);
                // The chained assignment keeps the tracked entity and the in-memory parameter
                // equal, and the returned fileName reads the same value.
                parameter.Value = paramDto.Value = Path.Combine(sourceFolderPath, actualFileName);
                fileName = paramDto.Value;
            }

            return fileName;
        }

        /// <summary>
        /// Joins the storage schema and the EtlTable name with a dot and quotes neither part,
        /// unlike GetEtlTablePath, which quotes the schema.
        /// </summary>
        public virtual async Task<string> GetDatasetTablePathAsync(DataSet dataSet, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));

            var schema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
            return schema + "." + DwhTableNameHelper.GetEtlTableName(dataSet);
        }

        public virtual string GetEtlTablePath(string etlTableLocationSchema, EtlTable etlTable)
        {
            ArgumentException.ThrowIfNullOrEmpty(etlTableLocationSchema, nameof(etlTableLocationSchema));
            ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

            return QuoteIdentifier(etlTableLocationSchema) + "." + DwhTableNameHelper.GetEtlTableName(etlTable);
        }

        /// <summary>
        /// Casts the untyped scalar without conversion: a boxed long read as int throws
        /// InvalidCastException, and a null result with a non-nullable value type T throws
        /// NullReferenceException.
        /// </summary>
        public virtual async Task<T> GetScalarQueryResultAsync<T>(
            QueryBuilder query,
            CancellationToken cToken = default)
        {
            return (T)await this.GetScalarQueryResultAsync(query, cToken)!;
        }

        // Получить из GetQueryResultStreamedAsync в случае указания некорректных типов полей - SQL-выражение будет отдавать
        // литералы указанных типов. Первичная цель метода - привести литералы к нужному типу на уровне .NET.
        protected static QueryResultStreaming MapToTypes(in QueryResultStreaming stream, IReadOnlyList<DataSetFieldDataType> mapToTypes)
        {
            // Requires one target type per stream field. When all types already match, the same
            // stream is returned; otherwise Apply gets a callback that may replace cells in each
            // row array, and afterwards each field's DataType is set to its target type.
            ArgumentNullException.ThrowIfNull(stream, nameof(stream));
            ArgumentNullException.ThrowIfNull(mapToTypes, nameof(mapToTypes));

            if (stream.FieldsData.Length != mapToTypes.Count)
                throw new ArgumentException("Map to types count and stream fields count must be equal.", nameof(mapToTypes));

            if (stream.FieldsData.Select(f => f.DataType).SequenceEqual(mapToTypes))
                return stream;

            var result = stream.Apply((s, row) =>
            {
                for (var i = 0; i < row.Length; i++)
                    if (TryMapRightIntLiteralsType(row[i], s.FieldsData[i].DataType, mapToTypes[i], out var convertedValue))
                        row[i] = convertedValue;
            });
            for (var i = 0; i < mapToTypes.Count; i++)
                result.FieldsData[i].DataType = mapToTypes[i];

            return result;
        }

        internal static bool TryMapRightIntLiteralsType(object? cellValue, DataSetFieldDataType dataType, DataSetFieldDataType mapType, out object? result)
        {
            // result starts as the input value, so a false return always hands back the unchanged
            // cell and callers replace a cell only on true.
            result = cellValue;

            if (dataType == mapType)
                return false;

            // 23.10.2024 Реальное приведение ниже позволит избежать ошибочного отображения целочисленных типов-литералов (при чтении из Clickhouse)
            // как значений с плавающей запятой.
            if (cellValue is double rd)
            {
                if (dataType == DataSetFieldDataType.Numeric && mapType == DataSetFieldDataType.Numeric)
                {
                    result = Convert.ToInt64(double.Truncate(rd));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The base implementation has no row order column and yields null; subclasses can override
        /// it.
        /// </summary>
        public virtual Task<string?> GetRowOrderColumnNameOrDefaultAsync(EtlTable etlTable, CancellationToken cToken = default)
        {
            return Task.FromResult(default(string));
        }

        /// <summary>
        /// Strips NUL characters from string cells lazily: the Select runs as rows are enumerated
        /// and edits each row array in place before yielding it. Non-string cells are left as they
        /// are.
        /// </summary>
        protected static QueryResultStreaming GetDeletedZeroByteQueryData(QueryResultStreaming streamingResult)
        {
            ArgumentNullException.ThrowIfNull(streamingResult, nameof(streamingResult));

            var result = new QueryResultStreaming(streamingResult.FieldsData, 
                streamingResult.RowsDataStreaming.Select(row =>
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] is not null && row[i] is string nullTerminatedString)
                            row[i] = nullTerminatedString.Replace("\0",
                                                                  string.Empty, StringComparison.OrdinalIgnoreCase);
                    }

                    return row;
                }));

            // The original stream is attached to the new one, so its disposables stay tied to the
            // result that replaces it.
            result.AttachDisposables(streamingResult);
            return result;
        }

        /// <summary>
        /// Eager counterpart for QueryData: builds a new dictionary with the same keys and new
        /// arrays in which "ab\0" becomes "ab". Null cells stay null, and FieldData is shared, not
        /// copied.
        /// </summary>
        protected static QueryData GetDeletedZeroByteQueryData(QueryData queryData)
        {
            ArgumentNullException.ThrowIfNull(queryData, nameof(queryData));
            
            var newQueryData = new QueryData { FieldData = queryData.FieldData };
            var newQueryDataResult =
                queryData.QueryResult.Select(pair => new KeyValuePair<int, string[]>(
                    pair.Key,
                    pair.Value.Select(value => value?.Replace("\0", string.Empty, StringComparison.OrdinalIgnoreCase)).ToArray()))
                .ToDictionary();

            newQueryData.QueryResult = newQueryDataResult;
            return newQueryData;
        }

        /// <summary>
        /// Creates a one-column table in the shadow tables schema that holds the union of two
        /// columns cast to a common type, and returns its schema, names and creation time.
        /// </summary>
        public virtual async Task<ShadowTableDescriptor> CreateRelationshipShadowTableAsync(ColumnInfoForShadowTable leftColumnInfo,
                                                                                            ColumnInfoForShadowTable rightColumnInfo,
                                                                                            string tableName,
                                                                                            CancellationToken cToken = default)
        {
            ThrowIfNotValidColumnInfoForShadowTable(leftColumnInfo);
            ThrowIfNotValidColumnInfoForShadowTable(rightColumnInfo);
            ArgumentException.ThrowIfNullOrWhiteSpace(tableName, nameof(tableName));

            var creationDateTime = DateTime.UtcNow;
            // The UTC creation ticks are appended, so a name orders gives rst_orders_ followed by
            // the tick count.
            tableName = $"rst_{tableName}_{creationDateTime.Ticks}";
            // HashCode.Combine over strings is randomized per process, so the same column pair
            // gets a different shc_ name in another process run; a negative hash puts a minus sign
            // into the name.
            var columnName = $"shc_{HashCode.Combine(leftColumnInfo.ColumnName, rightColumnInfo.ColumnName)}";

            // Name limits are checked before any SQL runs or any connection is opened.
            CheckHeaderRestrictionsAndThrow(tableName, columnName);

            // Matching data types are kept, differing ones make the column String, and the column
            // is always nullable.
            var targetField = new QueryFieldData
            {
                ColumnName = columnName,
                FieldType = DataSetFieldType.Column,
                DataType = leftColumnInfo.ColumnDataType == rightColumnInfo.ColumnDataType ?
                    leftColumnInfo.ColumnDataType : DataSetFieldDataType.String,
                Nullable = true
            };
            var schemaName = DwhSchemasProvider.GetShadowTablesSchemaName();

            var dwhConnection = GetDataWarehouseConnection();
            try
            {
                // The schema is created with an existence check before OpenAsync; the same
                // connection is then opened for the CREATE ... AS statement.
                await CreateSchemaAsync(dwhConnection, schemaName, checkExistence: true);
                await dwhConnection.OpenAsync(cToken);

                var unionQuery = CreateSqlForSelectUnionDataFromFields(leftColumnInfo, rightColumnInfo, columnName);
                var createSQLString = CreateSqlForCreationRelationshipShadowTable(schemaName, tableName, targetField, unionQuery);

                await ExecuteNonQueryAsync(dwhConnection, createSQLString, cToken: cToken);
                // The descriptor carries the generated table and column names and the same
                // creation time that went into the table name.
                return new ShadowTableDescriptor(schemaName, tableName, columnName, creationDateTime);
            }
            finally
            {
                await dwhConnection.DisposeAsync();
            }
        }

        private static void ThrowIfNotValidColumnInfoForShadowTable(ColumnInfoForShadowTable columnInfo)
        {
            ArgumentNullException.ThrowIfNull(columnInfo, nameof(columnInfo));
            ArgumentException.ThrowIfNullOrWhiteSpace(columnInfo.SchemaName);
            ArgumentException.ThrowIfNullOrWhiteSpace(columnInfo.TableName);
            ArgumentException.ThrowIfNullOrWhiteSpace(columnInfo.ColumnName);
        }

        /// <summary>
        /// Each side selects its cast column under the shared alias from its own quoted table. The
        /// two SELECTs are joined by the keyword from GetUnionWithDistinctSqlKeyword, one part per
        /// line.
        /// </summary>
        private string CreateSqlForSelectUnionDataFromFields(ColumnInfoForShadowTable leftColumnInfo, ColumnInfoForShadowTable rightColumnInfo, string columnAlias)
        {
            var leftTableSchema = GetTableSchemaPath(leftColumnInfo.SchemaName, leftColumnInfo.TableName);
            var rightTableSchema = GetTableSchemaPath(rightColumnInfo.SchemaName, rightColumnInfo.TableName);
            var (leftFieldRepresentation, rightFieldRepresentation) = GetCastToCommonTypeRepresentations(leftColumnInfo, rightColumnInfo);

            var leftQueryBuilder = new QueryBuilder(this);
            leftQueryBuilder.AddSelectElement(leftFieldRepresentation, columnAlias);
            leftQueryBuilder.FromPart = leftTableSchema;
            var rightQueryBuilder = new QueryBuilder(this);
            rightQueryBuilder.AddSelectElement(rightFieldRepresentation, columnAlias);
            rightQueryBuilder.FromPart = rightTableSchema;

            string sqlForSelectData = $"{leftQueryBuilder}\n{GetUnionWithDistinctSqlKeyword()}\n{rightQueryBuilder}";
            return sqlForSelectData;
        }

        /// <summary>
        /// Virtual so that a dialect can supply its own keyword for a duplicate-removing union.
        /// </summary>
        protected virtual string GetUnionWithDistinctSqlKeyword() => SqlPartsConstants.UNION;

        /// <summary>
        /// Appends AS and the select to the dialect's empty CREATE TABLE text, giving a single
        /// create-from-select statement.
        /// </summary>
        private string CreateSqlForCreationRelationshipShadowTable(string creatingTableSchema, string creatingTableName, QueryFieldData creatingField, string sqlForSelectData)
        {
            var createTableWithEmptyDataSqlString = CreateSqlForCreationEmptyRelationshipShadowTable(creatingTableSchema, creatingTableName, creatingField);
            return $"{createTableWithEmptyDataSqlString}\n{SqlPartsConstants.AS}\n{sqlForSelectData}";
        }

        /// <summary>
        /// A null schema yields only the quoted table, while an empty or whitespace schema is not
        /// null and is still quoted and prefixed. Schema s and table t give quoted s, a dot, and
        /// quoted t.
        /// </summary>
        protected virtual string GetTableSchemaPath(string? tableLocationSchema, string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException($"'{nameof(tableName)}' cannot be null or whitespace.", nameof(tableName));
            }
            return tableLocationSchema is null ?
                QuoteIdentifier(tableName) :
                QuoteIdentifier(tableLocationSchema) + "." + QuoteIdentifier(tableName);
        }

        /// <summary>
        /// Strips one pair of enclosing single quotes and turns doubled quotes into single ones:
        /// 'O''Brien' becomes O'Brien. A lone ' is shorter than two characters and stays as it is,
        /// and null or whitespace input, null included, is returned unchanged.
        /// </summary>
        protected string RemoveOddApostrophesFromFieldParameter(string? fieldParameter)
        {
            if (string.IsNullOrWhiteSpace(fieldParameter))
            {
                return fieldParameter!;
            }
            if (fieldParameter.Length >= 2 && fieldParameter.StartsWith('\'') && fieldParameter.EndsWith('\''))
            {
                fieldParameter = fieldParameter.Substring(1, fieldParameter.Length - 2);
            }
            return fieldParameter.Replace("''", "'");
        }

        /// <summary>
        /// Produces the dialect's CREATE TABLE text without data;
        /// CreateSqlForCreationRelationshipShadowTable appends AS and the select to it.
        /// </summary>
        protected abstract string CreateSqlForCreationEmptyRelationshipShadowTable(
            string creatingTableSchema, string creatingTableName, QueryFieldData creatingField);

        #endregion
    }
}
