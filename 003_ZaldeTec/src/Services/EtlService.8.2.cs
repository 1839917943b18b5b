/*
 * Supplies part of the ETL service: reading filter values for folder datasets, producing a paged
 * list of datasets with their raw select queries and transformation names, enriching a schema tree
 * with column and transformation nodes, rendering ETL branches as text, and running the load stage
 * of an ETL task. Dataset, data source and branch entities are read through the shared `_db`
 * context. SQL and metadata come from handlers supplied by `_dataHandlersService`. Tree nodes are
 * produced by `_jsonTreeBuilder`. During the load stage, per-dataset failures are written through
 * `HandleException`, which rolls back the shared unit-of-work transaction and commits the error
 * status in a new one.
 */
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Text.Json;
using AutoMapper;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Configuration.Options;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Exceptions.DataAccessExceptions;
using ZaldeTec.Core.Exceptions.DataSetExceptions;
using ZaldeTec.Core.Exceptions.DataSetExceptions.ETlExceptions;
using ZaldeTec.Core.Exceptions.EtlDiagram;
using ZaldeTec.Core.Exceptions.EtlDiagram.EtlBranchExceptions;
using ZaldeTec.DataHandlers;
using ZaldeTec.ViewModels.Paginator;
using QLicenseCore;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataHandlers.Exceptions;
using ZaldeTec.DataHandlers.Extensions;
using ZaldeTec.DataHandlers.Snapshots;
using ZaldeTec.DataHandlers.Utils;
using ZaldeTec.ETL.Exceptions;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Parameters;
using ZaldeTec.Models.Parameters.Validators;
using ZaldeTec.Models.TableStructure;
using ZaldeTec.Models.UserParameters;
using ZaldeTec.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core;
using ZaldeTec.Core.Exceptions.EtlDiagram.EtlGridViewExceptions;
using ZaldeTec.ETL.Extensions;
using ZaldeTec.Models.Folders;
using ZaldeTec.Services.Auth.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.EtlDiagram.Model;
using ZaldeTec.ViewModels.UserParameter;
using System.Data.Common;
using ZaldeTec.DataHandlers.Constants;
using ZaldeTec.Models.MasterSections;
using ZaldeTec.Services.Extensions;
using static ZaldeTec.ETL.Constants.DataWarehouseVariables;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.ETL.Clickhouse.Exceptions;
using Hangfire;
using ZaldeTec.Core.Const;
using ZaldeTec.Core.DataProtection.Interfaces;
using ZaldeTec.Core.Enums.ExportData;
using ZaldeTec.Core.Exceptions.Access;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DataHandlers.Constants.DwhConnection.ClickHouse;
using ZaldeTec.ETL.Constants;
using ZaldeTec.ETL.Extensions.DataReader;
using ZaldeTec.ETL.Models;
using ZaldeTec.ETL.Textual;
using ZaldeTec.ExternalUserImport.Common;
using ZaldeTec.ExternalUserImport.Services;
using ZaldeTec.ViewModels.DatabaseSettings;
using ZaldeTec.ViewModels.ExportData;
using ZaldeTec.ViewModels.ExportData.ETL;
using ZaldeTec.ViewModels.Query;
using System.Transactions;
using ZaldeTec.Core.Extensions.Expressions;
using ZaldeTec.Core.Models;
using ZaldeTec.ETL.Services;
using ZaldeTec.Services.Auth;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    /// <summary>
    /// Runs the paginator's query string against a folder dataset and turns the first rows of the
    /// result into filter values. Any failure while loading the data source, checking it or
    /// querying becomes an error result rather than an exception.
    /// </summary>
    public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        ZaldeTec.SerializationTypes.QueryResult queryResult;

        try
        {
            // Loads the data source only when it is not already attached. EF `FindAsync` returns
            // an already tracked entity without a database round trip.
            dataset.DataSource ??= await _db.DataSources.FindAsync(new object[] {dataset.DataSourceId}, cToken);

            // Only folder datasets are accepted. The exception is caught below, so the caller
            // receives an error result carrying this message.
            if (dataset.DataSource!.Category != DataSourceCategory.Folder)
                throw new ArgumentException("Using not folder dataset is prohibited by this method.");

            var queryBuilder = new QueryBuilder(GetDefaultDataWarehouseHandler() as IDatabaseSource, filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString);

            // The result is limited to a default page of 100 rows, so filter values are built from
            // at most that first page.
            queryResult = await _queryDataService.GetQueryResultAsync(
                dataset,
                queryBuilder,
                defaultPageSize: 100,
                cToken: cToken);
        }
        catch (Exception e)
        {
            return OperationResult.Error<EtlFilterViewModel>(e);
        }

        // Sits outside the try block because `GetFilterValuesInnerAsync` turns its own failures
        // into error results.
        return await GetFilterValuesInnerAsync(dataset, queryResult.QueryData, filterOptionsEtlPaginator, cToken);
    }


    /// <summary>
    /// Pages through datasets and attaches to each view model a select statement and the list of
    /// its transformation names. How the statement is built depends on the dataset kind: plain
    /// table, direct source, or warehouse-stored. Any failure is logged and returned as an error
    /// result.
    /// </summary>
    public async Task<IOperationResult<PagedList<TextualDataSetTransformationsViewModel>>> GetDatasetTransformations(
            TextualDatasetsTransformationsRequest request,
            CancellationToken cToken = default)
    {
        try
        {
            // Ordering by creation date and then by Id gives a deterministic order, so pages do
            // not overlap when several datasets share a creation date. The Id filter applies only
            // when `DataSetIds` is non-empty.
            var datasets = await _db.DataSets.Include(ds => ds.DataSource)
                                             .Include(ds => ds.Parameters)
                                             .Include(ds => ds.Fields)
                                             .Include(ds => ds.DataSetTransformations)
                                             .OrderByDescending(ds => ds.CreateDate)
                                             .ThenBy(ds => ds.Id)
                                             .AsQueryable()
                                             .WhereIf(!request.DataSetIds.IsNullOrEmpty(),
                                                      ds => request.DataSetIds!.Contains(ds.Id)
                                                     )
                                             .ToPagedListAsync(request,
                                                               cToken);

            // Maps a dataset Id to its select text. Datasets that never get an entry end up with
            // an empty string in the final loop.
            var rawQueries = new Dictionary<int, string>();
            // Captures transformation names per dataset from the included
            // `DataSetTransformations`, in the order the collection holds them.
            var dataSetIdToTransformationName = datasets.Data.Select(x => new
                                                                {
                                                                    DataSetId = x.Id,
                                                                    Transformations = x.DataSetTransformations.Select(x => x.TransformationName).ToList()
                                                                })
                                                        .ToDictionary(x => x.DataSetId, x => x.Transformations);
            // Created lazily on the first warehouse-stored dataset and reused for the rest of the
            // page.
            AbstractDataWarehouseHandler dwHandler = null;

            foreach (var dataset in datasets.Data)
            {
                var selectQuery = string.Empty;

                // Table-type datasets expose their stored `QueryString` parameter as is. If the
                // parameter is missing, the stored value is null.
                if (dataset.Type == EtlTableType.Table)
                {
                    selectQuery = dataset.Parameters
                                         .SingleOrDefault(p => p.Name == "QueryString")
                                         ?.Value;

                    rawQueries.TryAdd(dataset.Id, selectQuery);

                    continue;
                }

                // Direct datasets, except those backed by files, get their query from their own
                // source handler, narrowed to the dataset's `ColumnName` values.
                if (dataset.IsDirect && dataset.DataSource.Category != DataSourceCategory.FileDataSource)
                {
                    var dwHandler2 = _dataHandlersService.GetDatabaseSourceHandler(dataset);
                    var param2     = dataset.Parameters.FirstOrDefault(f => f.Name == "QueryString");

                    // Without a `QueryString` parameter the dataset gets no entry, so its view
                    // shows an empty query.
                    if(param2 == null) continue;

                    var dataset2Columns = dataset.Fields.Select(s => s.ColumnName).ToArray();
                    selectQuery = dwHandler2.ConstructQueryWithColumnNames(param2.Value, dataset2Columns);

                    rawQueries.TryAdd(dataset.Id, selectQuery);

                    continue;
                }

                // All remaining datasets live in the warehouse. Their query is the handler's base
                // query, selected by `ColumnAlias` rather than `ColumnName`.
                dwHandler ??= _dataHandlersService.GetDefaultDataWarehouseHandler();
                var columns  = dataset.Fields;

                string[] jColumns = columns.Select(s => s.ColumnAlias).ToArray();

                var datawarehouseStorageSchemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataset.Id, cToken);

                var baseQuery = await dwHandler.ConstructDataWarehouseBaseQueryAsync(dataset, cToken);

                var queryBuilder = baseQuery.ToString();
                // Primary keys are looked up in the dataset's storage schema, so the ordering
                // matches the physical ETL table.
                var primaryKeys = await dwHandler.GetListNamePrimaryKeysOfTableAsync(datawarehouseStorageSchemaName, dataset.GetEtlTableName(), cToken);

                if (primaryKeys.Any())
                {
                    // For example, keys `id` and `ts` turn the base query into `<base> ORDER BY
                    // id,ts`. With no keys the query stays unordered.
                    queryBuilder = $"{queryBuilder} {"ORDER BY"} {string.Join(',', primaryKeys)}";
                }

                selectQuery = dwHandler.ConstructQueryWithColumnNames(queryBuilder, jColumns);

                rawQueries.TryAdd(dataset.Id, selectQuery);
            }

            // The paged wrapper is mapped first, and the extra fields are then filled per view by
            // `DataSetId`.
            var paginator = _mapper.Map<PagedList<TextualDataSetTransformationsViewModel>>(datasets);

            foreach (var resultDataSetView in paginator.Data)
            {
                resultDataSetView.SelectDataSetRawQuery = rawQueries.TryGetValue(resultDataSetView.DataSetId, out var selectQuery)
                                                                  ? selectQuery
                                                                  : string.Empty;

                // An empty list stands in when a dataset has no entry, so callers never get a null
                // transformation list.
                resultDataSetView.TextualTransformations = dataSetIdToTransformationName.TryGetValue(resultDataSetView.DataSetId, out var textualTransformations)
                                                                  ? textualTransformations
                                                                  : new List<string>();
            }

            return OperationResult.Success(paginator);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while build textual transformation.");

            return OperationResult.Error<PagedList<TextualDataSetTransformationsViewModel>>(e);
        }
    }

    /// <summary>
    /// Walks the schema tree in place and fills each ETL table node with its ordered
    /// transformations, success flag and column tree. Folder nodes are handled by recursing into
    /// their children. Reads the license configuration once for all nodes.
    /// </summary>
    public async Task BuildGridSchemaTreeAsync(List<DataSourceSchemaTreeViewModel> schemaTree, CancellationToken cToken = default)
    {
        // Keyed by (connection string, node Id). Values stay null until the loop below builds a
        // column tree for each key.
        var pgDatabasesTreesByHandler = new Dictionary<(string, int), string>();

        // `FirstAsync` throws when no license configuration row exists, so the whole build fails
        // in that case.
        var BILicenseConfig = await _db.BILicenseConfigs.FirstAsync(cToken);

        // Processes one level of nodes. `dataSetParentFolderId` is non-null only for children of a
        // folder, and it switches on the name sort at the end.
        async Task SetTreeDataInTheEtlNodesRecursive(List<DataSourceSchemaTreeViewModel> viewNodes,
                                                     int? dataSetParentFolderId = null)
        {
            foreach (var node in viewNodes)
            {
                switch (node.DataSourceCategory)
                {
                    case DataSourceCategory.PostgreSqlDataSource:
                    {
                        // Only database-level PostgreSQL nodes are recorded. After `break` they
                        // still reach the ETL table check below.
                        if (node.DetailDataSourceType == (int) PostgreSqlDetailType.DataBase)
                        {
                            (string, int) connStringKey = (node.ConnectionString, node.Id);
                            pgDatabasesTreesByHandler.TryAdd(connStringKey, null);
                        }

                        break;
                    }
                    case DataSourceCategory.Folder:
                    {
                        // `FirstAsync` throws if the folder's dataset row is missing. Its Id is
                        // passed down so that the child level is sorted.
                        var dsParentFolder = await _db.DataSets.Where(x => x.Id == node.RelInode)
                                                      .Include(ds => ds.DataSetTransformations)
                                                      .FirstAsync(cToken);
                        await SetTreeDataInTheEtlNodesRecursive(node.TreeData, dsParentFolder.Id);

                        // Folder nodes never receive ETL table processing themselves.
                        continue;
                    }
                }

                if (node.ZaldeTecEntityType != ZaldeTecEntityType.EtlTable)
                {
                    continue;
                }

                // Includes the engine and transformations needed below. A missing row raises
                // `EtlTreeNotFoundException` with the node's `RelInode`.
                var dataset = await _db.DataSets.Where(x => x.Id == node.RelInode)
                                       .Include(x => x.Engine)
                                       .Include(ds => ds.DataSetTransformations)
                                       .FirstOrDefaultAsync(cToken)
                              ?? throw new EtlTreeNotFoundException($"Dataset with Id = {node.RelInode} not found.",
                                                                    node.RelInode);

                // Fills the data source synchronously when it was not loaded with the dataset,
                // because later steps read its category, type and creator.
                if(dataset.DataSource == null)
                    dataset.DataSource = _db.DataSources.Find(dataset.DataSourceId);

                var datasetInfoViewModel = _mapper.Map<DataSetInfoViewModel>(dataset);

                // A null mapping leaves the node untouched.
                if (datasetInfoViewModel == null)
                {
                    continue;
                }

                // Active transformations are converted to textual form. Each one becomes an
                // ordered transformation entry on the node, in the order returned.
                var activeTransformations = await _dataSetService.GetActiveTransformationsAsync(dataset, cToken);
                var textualTransformations = await GetTextualTransformations(activeTransformations, dataset, cToken);
                foreach (var textualTransformation in textualTransformations)
                {
                    node.OrderedTransformations.Add(new DataSetInfoViewModel(textualTransformation));
                }

                node.FolderTransformation = _mapper.Map<DataSetInfoViewModel>(dataset);
                // The success flag comes from the mapped view's `WithError`. It is also passed to
                // every tree node built below.
                node.IsSucceededEtlTreeNode = !datasetInfoViewModel.WithError;

                // Datasets on the ClickHouse or Snapshot engine whose data source was created by
                // this system user get their tree from the stored warehouse table and its
                // transformation chain. The textual path is skipped for them.
                if (dataset.DataSource.CreatedByUserId == (int) SystemUsers.EvvivioEtlUser &&
                    dataset.Engine is DataSetEngine.Clickhouse or DataSetEngine.Snapshot)
                {
                    var processManager = _dataHandlersService.GetProcessManager<EtlTable>(dataset);
                    var etlStatement = processManager.GetEtlStatement(dataset);

                    // The dataset name, when set, takes precedence over the destination alias as
                    // the table's display alias.
                    var tableMetadata = new TableMetadata()
                    {
                        Schema = etlStatement.Destination.Schema,
                        Name   = etlStatement.Destination.Name,
                        Alias  = dataset.Name ?? etlStatement.Destination.Alias
                    };
                    node.TreeData = (await ExtractTransformationSchemaForClickhouseTransformation(tableMetadata,
                                                                                                  etlStatement.Transformations,
                                                                                                  BILicenseConfig,
                                                                                                  node.IsSucceededEtlTreeNode,
                                                                                                  cToken)).ToList();
                    continue;
                }

                // Failed datasets keep their ordered transformations but get no column tree.
                if (datasetInfoViewModel.WithError)
                {
                    continue;
                }

                // Each pass overwrites `node.TreeData`, so the tree that remains is the one built
                // from the first transformation in the original order.
                foreach (var textualTransformation in textualTransformations.Reverse())
                {
                    // Direct datasets over file or PostgreSQL sources skip every pass and keep
                    // whatever `TreeData` they already had.
                    if (dataset.IsDirect && dataset.DataSource.Category is DataSourceCategory.FileDataSource or DataSourceCategory.PostgreSqlDataSource)
                    {
                        continue;
                    }

                    var dwHandler = _dataHandlersService.GetDatabaseSourceHandler(dataset);
                    var columns   = dataset.Fields;

                    // A null `Fields` collection aborts the build with
                    // `EtlTreeInvalidPropertyException`.
                    var jColumns = columns?.Select(res => res.ColumnAlias).ToArray()
                                   ?? throw new EtlTreeInvalidPropertyException("Dataset fields are not found.", dataset);

                    var importItem = new ImportItem(dataset.DataSource.CreatedByUserId, dataset.DataSource.Type)
                    {
                        ImportedExternalData = dataset.DataSource.HasSensitiveData
                            ? await _dataHandlersService.GetDownloadedImportExternalData(dataset.DataSource.CreatedByUserId, dataset.DataSource.Type, dataset.DataSource.Id, cToken)
                            : null
                    };

                    TextReader[] readers = [];

                    // Only the listed source types have stored rows to read. Any other type
                    // applies the transformation with no readers.
                    switch (dataset.DataSource.Type)
                    {
                        case EtlTableType.FileDataSource:
                        case EtlTableType.WebService:
                        case EtlTableType.FacebookMarketing:
                        case EtlTableType.GoogleSearchConsole:
                        case EtlTableType.GoogleSheets:
                        case EtlTableType.KeyRestApi:
                        case EtlTableType.OAuthRestApi:
                        case EtlTableType.GoogleLocalBusiness:
                        case EtlTableType.AmazonSellingPartner:
                        case EtlTableType.GoogleAnalyticsSources:
                        case EtlTableType.TuneS2StatsNetwork:
                        case EtlTableType.AppleSearchAdsSources:
                        case EtlTableType.YandexMetrika:
                        case EtlTableType.AmazonMarketplaceWebServices:
                        case EtlTableType.AyetStudiosRestApi:
                        case EtlTableType.AmazonAdvertising:
                        case EtlTableType.SnapchatMarketing:
                        case EtlTableType.Tiktok:
                        case EtlTableType.LinkedIn:
                        case EtlTableType.Twitter:
                        case EtlTableType.Adjust:
                        case EtlTableType.GoogleAds:
                        case EtlTableType.GoogleAdManager:
                        case EtlTableType.YandexDirectory:
                        case EtlTableType.Airtable:
                        case EtlTableType.Pinterest:
                        case EtlTableType.GoogleBigQuery:
                        {
                            // The rows storage handler is chosen by the data source's import
                            // handler metadata. Its source handler produces the query parameters
                            // used to read the rows back.
                            var rs     = await _dataHandlersService.GetRowsStorageHandler(dataset.DataSource.ImportHandlerMetadataId);
                            var params_ = await rs.ProvideSourceHandler().GetQueryParams(dataset.DataSource, dataset.Fields, null, cToken);
                            readers = await rs.ReadRows(dataset.DataSource.ImportHandlerMetadataId,
                                                        params_,
                                                        dataset.DataSource);

                            break;
                        }
                        default:
                        {
                            readers = [];

                            break;
                        }
                    }

                    // Applies the textual transformation to the readers, with the source handler
                    // and the ETL table name, on behalf of the data source's creator.
                    var transformation = _textualTransformationService.Apply(textualTransformation,
                                                                             readers,
                                                                             dwHandler,
                                                                             dataset.GetEtlTableName(),
                                                                             userId: dataset.DataSource.CreatedByUserId);
                    var sourceTreeData = (await _jsonTreeBuilder.ExtractColumnsSchemaTreeFromTextualTransformation(transformation, BILicenseConfig)).ToList();

                    // Narrows the extracted source trees to the dataset's output columns, or falls
                    // back to a table node when there are no fields.
                    node.TreeData = await TransformSourcesInTreeDataAccordingToColumns(columns,
                                                                                       sourceTreeData,
                                                                                       dataset,
                                                                                       BILicenseConfig,
                                                                                       node.IsSucceededEtlTreeNode,
                                                                                       cToken);
                }
            }

            // Only folder children are sorted, case-insensitively by the folder transformation's
            // entity name. The root level keeps its given order.
            if (dataSetParentFolderId != null)
            {
                viewNodes.Sort((node1,
                                node2) =>
                    string.Compare(node1.FolderTransformation.GetEntityName(), node2.FolderTransformation.GetEntityName(),
                                   StringComparison.OrdinalIgnoreCase));
            }
        }

        // For each (connection string, data source Id) key, builds a column tree from the
        // table-type datasets of that PostgreSQL database source.
        foreach (var kvp in pgDatabasesTreesByHandler.Keys)
        {
            var connStringKey = kvp;
            var (connectionString, dataSetDsId) = connStringKey;
            // Schema and table names come from the first matching parameter of each dataset. The
            // query is read-only, so entities are not tracked.
            var pgDatabaseHandlerEtlTables = await _db.DataSets.Where(x => x.DataSource.Category == DataSourceCategory.PostgreSqlDataSource &&
                                                                  x.DataSourceId == dataSetDsId &&
                                                                  x.DataSource.Type == EtlTableType.Database &&
                                                                  x.Type == EtlTableType.Table)
                                                      .AsNoTracking()
                                                      .Select(x => new
                                                       {
                                                           x.Id,
                                                           x.Name,
                                                           SchemaName = x.Parameters.Where(p => p.Name == EtlTableTypeExtension.SchemaName)
                                                                         .FirstOrDefault()
                                                                         .Value,
                                                           TableName = x.Parameters.Where(p => p.Name == EtlTableTypeExtension.TableName)
                                                                        .FirstOrDefault()
                                                                        .Value,
                                                       })
                                                      .ToListAsync();

            // ReSharper disable once MethodHasAsyncOverload
            pgDatabasesTreesByHandler[connStringKey] = _jsonTreeBuilder.ExtractColumnsSchemaTreeFromRelationalDatabaseTables(pgDatabaseHandlerEtlTables.Select(x => (x.Id, x.SchemaName, x.TableName)), connectionString);
        }

        // Starts at the root with no parent folder Id, so the top level is not re-sorted.
        await SetTreeDataInTheEtlNodesRecursive(schemaTree);
    }

    /// <summary>
    /// Delegates by name, so every branch sharing this branch's name is rendered, not just the
    /// given instance.
    /// </summary>
    public async Task<IOperationResult<string>> BuildTextualRepresentationAsync(EtlBranch etlBranch, CancellationToken cToken = default)
    {
        return await BuildTextualRepresentationAsync(etlBranch.Name, cToken);
    }

    public async Task<IOperationResult<string>> BuildTextualRepresentationAsync(string etlBranchName, CancellationToken cToken = default)
    {
        try
        {
            // Several branches can share a name, and all of them are passed to the text builder.
            var etlBranches = await _db.EtlBranches.Where(ebr => ebr.Name == etlBranchName).ToListAsync();

            if (!etlBranches.Any())
            {
                // Returns 400 with a localized message for the user and an English message for
                // logs when no branch has this name.
                return OperationResult.Error<string>(StatusCodes.Status400BadRequest,
                                                     $"Не найдена ветка с именем \"{etlBranchName}\"",
                                                     $"EtlBranch is not found by EtlBranchName = '{etlBranchName}'");
            }

            return BuildTextualRepresentation(etlBranches);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<string>(exception);
        }
    }

    /// <summary>
    /// Runs the ETL task's executions in `ExecutionOrder`. Each dataset is loaded and executed
    /// through its process manager. Failures are recorded per dataset, and the failure's dependents
    /// are marked so they are skipped.
    /// </summary>
    public async Task LoadEtlStage(Execution totalExecution, CancellationToken cToken = default)
    {
        // Validates the task's dataset Id parameter before any execution starts.
        CheckDatasetsIdsParameter(totalExecution.EtlTask);

        var allExecution = totalExecution.Executions.ToList();

        foreach (var execution in allExecution.OrderBy(e => e.ExecutionOrder))
        {
            // Checked on each execution, so cancellation stops the stage between datasets.
            cToken.ThrowIfCancellationRequested();

            var etlTaskDataset = execution.EtlTaskDatasets;
            RefreshStatusDataset(etlTaskDataset, cToken: cToken);

            try
            {
                // A default dataset Id is recorded as an error on that execution and ends the
                // whole stage through `break`, not just this step.
                Ensure.NotDefault(execution.EtlTaskDatasets.DataSetId);
            }
            catch (Exception e)
            {
                var exception = new LoadEtlStageException($"An error occurred while LoadEtlStage during parameter NotDefault(execution.EtlTaskDatasets.DataSetId) check. Execution id: {execution.Id}", e);
                HandleException(etlTaskDataset, exception, false, cToken);
                break;
            }

            // The loaded dataset is attached to the task dataset, so later status writes refer to
            // the resolved entity.
            var dataset = await _dataSetsService.GetOrLoadDataSetAsync(execution.EtlTaskDatasets.DataSetId);
            etlTaskDataset.DataSet = dataset;
            etlTaskDataset.DataSetId = dataset.Id;

            // Skips executions already in error or error-dependency. For an errored execution, its
            // child executions are marked as well.
            var changeAndCheckStatus = ChangeAndCheckErrorLoadingStatus(etlTaskDataset, execution);

            if (changeAndCheckStatus)
                continue;

            var processManager = _dataHandlersService.GetProcessManager<EtlTable>(dataset, cToken: cToken);

            try
            {
                await processManager.ExecuteAsync(dataset, cToken: cToken);
            }
            catch (DatabaseTransactionException ex)
            {
                // Transaction failures and other generic failures are recorded on this dataset,
                // and the loop moves on to the next execution.
                var exception = new LoadEtlStageException($"An error occurred while ExecuteAsync. Execution id: {execution.Id}", ex);
                HandleException(etlTaskDataset, exception, false, cToken);
            }
            catch (ClickHouseGeneralDatabaseException ex)
            {
                // ClickHouse general database failures are only logged and rethrown, which aborts
                // the remaining executions without writing an error status.
                var exception = new LoadEtlStageException($"An error occurred while ClickHouseGeneralDatabaseException. Execution id: {execution.Id}", ex);
                _logger.LogError(exception, exception.Message);
                throw exception;
            }
            catch (Exception ex)
            {
                var exception = new LoadEtlStageException($"An error occurred while ExecuteAsync. Execution id: {execution.Id}", ex);
                HandleException(etlTaskDataset, exception, false, cToken);
            }
        }
    }

    /// <summary>
    /// Feeds the dataset and the query rows into the paginator and maps it to the filter view. The
    /// warehouse transaction factory is passed along for the paginator's own queries.
    /// </summary>
    private async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesInnerAsync(DataSet dataset, ICollection<object[]> table, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        try
        {
            filterOptionsEtlPaginator.SetDataSet(dataset);

            await filterOptionsEtlPaginator.SetQueryResult(table,
                                                           _dataWarehouseSqlTransactionFactory,
                                                           cToken);

            var vm = _mapper.Map<EtlFilterViewModel>(filterOptionsEtlPaginator);

            return OperationResult.Success(vm);
        }
        catch (Exception e)
        {
            return OperationResult.Error<EtlFilterViewModel>(e);
        }
    }

    /// <summary>
    /// Records a failed dataset. Pending work is rolled back, and the error status is saved and
    /// committed in a new transaction, so the status survives the rollback. Every call shown passes
    /// false for `fullErrorLoggingInEtlTask`.
    /// </summary>
    private void HandleException(EtlTaskDataset etlTaskDataset, Exception ex, bool fullErrorLoggingInEtlTask, CancellationToken cToken = default)
    {
        _logger.LogError(ex, ex.Message);

        // Rollback comes first so that only the status change below is committed.
        _unitOfWork.RollbackTransaction();

        // When cancellation is requested here, no new transaction is opened and the status is not
        // written.
        cToken.ThrowIfCancellationRequested();
        _unitOfWork.BeginTransaction();

        // Enqueues a task-level exception with the message only when full logging is requested.
        // Otherwise it enqueues null.
        if (fullErrorLoggingInEtlTask)
            _loggerEtlService.Enqueue(new EtlTaskException(ex.Message));
        else
            _loggerEtlService.Enqueue(null);

        etlTaskDataset.Status = ProcessStatus.Error;

        // Saves all tracked changes, including the `Error` status set just above, inside the new
        // transaction.
        _db.SaveChanges();

        _unitOfWork.CommitTransaction();

        cToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns true when the execution must be skipped. Returns false when it may run.
    /// </summary>
    private bool ChangeAndCheckErrorLoadingStatus(EtlTaskDataset etlTaskDataset, Execution execution)
    {
        if (etlTaskDataset.Status == ProcessStatus.ErrorDependency)
            return true;

        if (etlTaskDataset.Status == ProcessStatus.Error)
        {
            // Dependents are the sibling executions whose `ParentId` is this execution's Id.
            // Marking them `ErrorDependency` makes their own turn return true at the first check.
            var executions = execution.Parent.Executions.FindAll(e => e.ParentId == execution.Id);

            foreach (var dependencyExec in executions)
            {
                dependencyExec.EtlTaskDatasets.Status = ProcessStatus.ErrorDependency;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds tree nodes for a warehouse table and, recursively, for tables that its join and
    /// manual snapshot transformations draw from. Returns an empty list when the table does not
    /// exist, and also when the transformation list is empty. Each matching transformation appends
    /// the same `tableNode` instance, except a join whose left input is another table, which
    /// re-roots the tree without appending.
    /// </summary>
    private async Task<IEnumerable<TreeNode>> ExtractTransformationSchemaForClickhouseTransformation(TableMetadata tableMeta,
                                                                                                          IEnumerable<ITransformation> transformations,
                                                                                                          BILicenseConfig biLicenseConfig,
                                                                                                          bool isSucceededEtlTreeNode = true,
                                                                                                          CancellationToken cToken = default)
    {
        var jtNodes        = new List<TreeNode>();
        var tableNode      = new TreeNode();
        // Always uses the main warehouse ClickHouse connection, whatever table is described.
        var tableStorageHandler = _dataHandlersService.GetClickhouseDatabaseHandler(DataHandlersService.DwMainConnectionStringKey);

        if (!await tableStorageHandler.CheckTableExistsAsync(tableMeta, cToken))
        {
            return jtNodes;
        }

        // The root node holds the table's columns, subject to the license configuration.
        tableNode = await _jsonTreeBuilder.ExtractColumnsSchemaTreeFromClickhouseTable(tableMeta, tableStorageHandler, biLicenseConfig);
        tableNode.IsSucceededEtlTreeNode = isSucceededEtlTreeNode;

        foreach (var transformation in transformations)
        {
            switch (transformation)
            {
                case JoinTransformation joinTransformation:
                {
                    // The right input is expanded with its own transformations, so nested joins
                    // produce nested nodes.
                    var node = (await ExtractTransformationSchemaForClickhouseTransformation(
                                    joinTransformation.RightInput,
                                    joinTransformation.Transformations, biLicenseConfig,
                                    isSucceededEtlTreeNode)).ToList();

                    // When the left input is a different table, the right input's first node
                    // becomes the new root and the previous root is nested under it.
                    if (joinTransformation.LeftInput.TableId != tableMeta.Id)
                    {
                        var oldTableNode = tableNode;
                        tableNode                        = node.First();
                        tableNode.IsSucceededEtlTreeNode = isSucceededEtlTreeNode;
                        tableNode.TreeData.Add(oldTableNode);
                    }
                    else
                    {
                        // When the left input is this table, the right input's nodes become its
                        // children.
                        tableNode.TreeData.AddRange(node);
                        jtNodes.Add(tableNode);
                    }
                    continue;
                }
                case ManualSnapshotUpdateTransformation manual:
                {
                    // A snapshot with a records source is expanded recursively. Otherwise a single
                    // node is built from the source table's columns.
                    if (manual.SnapshotRecordsSource != null)
                    {
                        var node = (await ExtractTransformationSchemaForClickhouseTransformation(
                                        manual.SnapshotRecordsSource,
                                        manual.SnapshotTransformations,
                                        biLicenseConfig,
                                        isSucceededEtlTreeNode)).ToList();

                        tableNode.TreeData.AddRange(node);
                    }
                    else
                    {
                        // Schema and name fall back to the create statement's source when the
                        // snapshot source table leaves them null. The display name falls back to
                        // the source name.
                        tableNode.TreeData.Add(new TreeNode()
                        {
                            NodeType         = NodeType.FromTransformation,
                            Name             = manual.SnapshotRecordsSourceAlias ?? manual.CreateEtl.Source.Name,
                            TransformationId = manual.SnapshotRecordsSourceTable.Id,
                            IsSucceededEtlTreeNode = isSucceededEtlTreeNode,
                            TreeData = (await _jsonTreeBuilder.ExtractColumnsSchemaTreeFromClickhouseTable(
                                            new TableMetadata()
                                            {
                                                Schema = manual.SnapshotRecordsSourceTable.Schema ?? manual.CreateEtl.Source.Schema,
                                                Name   = manual.SnapshotRecordsSourceTable.Name   ?? manual.CreateEtl.Source.Name,
                                            },
                                            tableStorageHandler, biLicenseConfig)).TreeData
                        });
                    }

                    jtNodes.Add(tableNode);
                    continue;
                }
                default:
                {
                    // Other transformation types add no children, but the current root is still
                    // appended.
                    jtNodes.Add(tableNode);
                    continue;
                }
            }
        }

        return jtNodes;
    }

    /// <summary>
    /// Chooses the tree to show for a textual transformation dataset. Without output columns, it
    /// returns one table node. Otherwise it returns a flat list of column nodes matched by alias
    /// from the source trees.
    /// </summary>
    private async Task<List<TreeNode>> TransformSourcesInTreeDataAccordingToColumns(FieldCollection columns,
                                                                                          List<TreeNode> sourceTreeData,
                                                                                          EtlTable dataset,
                                                                                          BILicenseConfig licenceConfig,
                                                                                          bool isSucceededEtlTreeNode,
                                                                                          CancellationToken cToken = default)
    {
        var treeData        = new List<TreeNode>();
        var dwHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();

        // With no columns, the node is named after the ETL table and gets column children only
        // when the license enables them.
        if (columns == null || columns.Count == 0)
        {
            var columnsSchemaTree = new TreeNode
            {
                NodeType = NodeType.FromTable,
                Name     = dataset.GetEtlTableName(),
                IsSucceededEtlTreeNode = isSucceededEtlTreeNode,
                TreeData = new List<TreeNode>()
            };

            if (licenceConfig != null && licenceConfig.EnableColumnsSchemaTreeColumns)
            {
                // Column metadata is read from the output table in its storage schema through the
                // default warehouse handler.
                var columnNames = await dwHandler.GetColumnNamesAsync(
                    tableMeta: new()
                    {
                        Schema = dataset.OutputTableParams.StorageSchema,
                        Name = dataset.GetEtlTableName()
                    },
                    cToken);

                columnsSchemaTree.TreeData = columnNames.Select(sch => new TreeNode
                {
                    NodeType      = NodeType.FromColumn,
                    Name          = sch.ColumnName,
                    DataType      = sch.DataType,
                    Nullable      = sch.IsNullable,
                    ColumnDefault = sch.ColumnDefault,
                    IsPrimaryKey  = sch.IsPrimaryKey,
                    IsSortingKey  = sch.IsSortingKey
                }).ToList();
            }

            treeData.Add(columnsSchemaTree);
            return treeData;
        }

        foreach (var outputColumnSrc in columns)
        {
            // For each output column, takes the first source tree that has a child named like the
            // column alias. Columns found nowhere are dropped. For example, aliases `a` and `b`
            // with sources {x, a} and {b} yield `a` from the first source and `b` from the second,
            // in column order.
            var outputColumnSchema = sourceTreeData.Select(schemaTreeOption => schemaTreeOption.TreeData.FirstOrDefault(scheme =>scheme.Name == outputColumnSrc.ColumnAlias))
                .FirstOrDefault(sourceScheme => sourceScheme != null);

            if (outputColumnSchema != null)
                treeData.Add(outputColumnSchema);
        }

        return treeData;
    }
}
