/*
 * Creates, duplicates and bulk-duplicates data set records in the application database, and starts
 * their ETL transfers through the loading service. Creating a data set checks the source's column
 * headers and inserts the record, its fields and its transformations inside one transaction. It
 * then fills in field metadata by querying the stored data. Duplication maps each original with
 * AutoMapper, explicitly loads its child collections and re-points schedulers and sub-dataset tree
 * nodes at the new key. The order is: save first to get the new Id, then copy the children, then
 * start the transfer, then write an audit record. All methods share one scoped database context,
 * so each SaveChangesAsync persists whatever that context is tracking at that moment.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClosedXML.Excel;
using FluentValidation;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Authorization;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ETL;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Expected;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.DirectModeValidation;
using ZaldeTec.Infrastructure.Helpers.Excel;
using ZaldeTec.LogServices;
using ZaldeTec.Mediators;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Verification;
using ZaldeTec.TypesConverting.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Claims;
using Microsoft.Extensions.Logging.Abstractions;
using ZiggyCreatures.Caching.Fusion;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Data.SqlClient;
using Npgsql;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;

namespace ZaldeTec.Services;

/// <summary>
/// Application service behind the data set API, composed entirely of injected collaborators; it
/// holds no state of its own beyond these references and the scoped database context.
/// </summary>
public sealed class DataSetsService : IDataSetsService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ICredentialsService _credentialsService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
    private readonly IStringLocalizer<DataSourcesApiController> _dataSourcesLocalizer;
    private readonly ILogger<DataSetsService> _logger;
    private readonly IUsersService _usersService;
    private readonly IResourceService _resourceService;
    private readonly IAuditService _auditService;
    private readonly IMapper _mapper;
    private readonly IBackgroundProcessing _backgroundProcessing;
    private readonly IResourceMediator _resourceMediator;
    /// <summary>
    /// Unwrapped options value; its ServerType tells every QueryBuilder in this class which SQL
    /// dialect to emit.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IDwhService _dwhService;
    private readonly IDirectModeValidator _directModeValidator;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IQueryDataService _queryDataService;
    private readonly ICalendarDataSetsService _calendarDataSetsService;
    private readonly ISubDatasetsService _subDatasetsService;
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly IApplicationRepository _appRepo;
    private readonly IRelatedEntitiesService _relatedEntitiesService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IApplicationDataSetMediator _applicationDataSetMediator;
    private readonly IFilterService _filterService;
    private readonly IEtlLoadingService _etlLoadingService;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;

    public DataSetsService(ZaldeTecDatabaseContext db,
        ICredentialsService credentialsService,
        IStringLocalizer<SharedResource> localizer,
        ILogger<DataSetsService> logger,
        IUsersService usersService,
        IResourceService resourceService,
        IAuditService auditService,
        IMapper mapper,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer,
        IStringLocalizer<DataSourcesApiController> dataSourcesLocalizer,
        IBackgroundProcessing backgroundProcessing,
        IResourceMediator resourceMediator,
        IOptions<DatabaseSettings> databaseSettings,
        IAccessCheckerFacade accessCheckerFacade,
        IDataTransferJobsInfosService jobsInfosService,
        IApplicationDataSetMediator applicationDataSetMediator,
        IModifyExpressionService modifyExpressionService,
        IDwhService dwhService,
        IDirectModeValidator directModeValidator,
        IApplicationRepository appRepo,
        IRelatedEntitiesService relatedEntitiesService,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager, IDataHandlersService dataHandlersService,
        IQueryDataService queryDataService, ISubDatasetsService subDatasetsService,
        ICalendarDataSetsService calendarDataSetsService, IFilterService filterService, IEtlLoadingService etlLoadingService, IDwhSchemasProvider dwhSchemasProvider)
    {
        _db = db;
        _credentialsService = credentialsService;
        _localizer = localizer;
        _dataSetLocalizer = dataSetLocalizer;
        _dataSourcesLocalizer = dataSourcesLocalizer;
        _logger = logger;
        _usersService = usersService;
        _resourceService = resourceService;
        _auditService = auditService;
        _mapper = mapper;
        _backgroundProcessing = backgroundProcessing;
        _resourceMediator = resourceMediator;
        // The options wrapper is read once here, so settings changes after construction are not
        // seen by this instance.
        _databaseSettings = databaseSettings.Value;
        _accessCheckerFacade = accessCheckerFacade;
        _applicationDataSetMediator = applicationDataSetMediator;
        _dwhService = dwhService;
        _subDatasetsService = subDatasetsService;
        _modifyExpressionService = modifyExpressionService;
        _directModeValidator = directModeValidator;
        _appRepo = appRepo;
        _relatedEntitiesService = relatedEntitiesService;
        _transactionManager = transactionManager;
        _dataHandlersService = dataHandlersService;
        _queryDataService = queryDataService;
        _calendarDataSetsService = calendarDataSetsService;
        _filterService = filterService;
        _etlLoadingService = etlLoadingService;
        _dwhSchemasProvider = dwhSchemasProvider;
    }

    /// <summary>
    /// Pure delegation; job-info bookkeeping lives entirely in the ETL loading service.
    /// </summary>
    public Task ClearDataTransferJobInfosAsync() => _etlLoadingService.ClearDataTransferJobInfoAsync();

    /// <summary>
    /// Hangfire attribute: when this method runs as a background job, a failure is not retried and
    /// the job is deleted rather than left in the failed list.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public Task StartEtlTransferAsync(int etlTableId, string userId, bool startFromCrone = false, bool etl = false, CancellationToken cToken = default)
    {
        return _etlLoadingService.StartEtlTransferAsync(etlTableId, userId, startFromCrone, etl, cToken);
    }

    /// <summary>
    /// Copies one data set with its fields, parameters, transformations, load schedulers and, for
    /// sub-datasets, its tree node, under a new owner; the copy gets a fresh name and creation time
    /// and an empty job history.
    /// </summary>
    public async Task<DataSet> DuplicateDataSetAsync(DataSet dataSet, string ownerId, CancellationToken cToken = default)
    {
        // Every existing name is read so the copy's name can be derived against the full set of
        // names already taken.
        var allDatasetNames = await _db.DataSets.Select(x => x.Name).ToArrayAsync(cToken);

        DataSet duplicatedDataSet = _mapper.Map<DataSet>(dataSet);
        duplicatedDataSet.Name = NamingHelper.GetNameToCopy(dataSet.Name, allDatasetNames);
        duplicatedDataSet.CreateDate = DateTime.UtcNow;
        duplicatedDataSet.OwnerId = ownerId;
        // The copy is saved on its own first so that duplicatedDataSet.Id is populated before
        // schedulers and the tree node reference it.
        await _db.AddAsync(duplicatedDataSet, cToken);
        await _db.SaveChangesAsync(cToken);

        await _resourceMediator.Notify(duplicatedDataSet, ChangeType.Create, cToken);

        // The original's child collections are explicitly loaded only here, after the base mapping
        // on the line before the name is set, so they are copied by the three projections below
        // rather than by the initial Map call.
        await LoadPropertiesAsync(dataSet);

        duplicatedDataSet.Fields = dataSet.Fields.Select(originalField => _mapper.Map<DataSetField>(originalField))
            .ToList();

        duplicatedDataSet.Parameters = dataSet.Parameters.Select(originalParameter => _mapper.Map<DataSetParameter>(originalParameter))
            .ToList();

        duplicatedDataSet.DataSetTransformations = dataSet.DataSetTransformations.Select(originalTransformation => _mapper.Map<DataSetTransformation>(originalTransformation))
            .ToList();

        // A fresh empty list keeps the copy from inheriting the original's transfer job history.
        duplicatedDataSet.DataTransferJobInfos = new List<DataTransferJobInfo>();

        // Schedulers are linked by EtlTableId, so each mapped copy is re-pointed at the new data
        // set's key before being added.
        var dataSetLoadScheduler = await _db.DataSetLoadSchedulers.Where(x => x.EtlTableId == dataSet.Id).ToListAsync(cToken);
        var dataSetLoadSchedulerDict = new List<DataSetLoadScheduler>();
        foreach (var scheduler in dataSetLoadScheduler.Select(scheduler => _mapper.Map<DataSetLoadScheduler>(scheduler)))
        {
            scheduler.EtlTableId = duplicatedDataSet.Id;
            dataSetLoadSchedulerDict.Add(scheduler);
        }

        await _db.DataSetLoadSchedulers.AddRangeAsync(dataSetLoadSchedulerDict, cToken);

        if (dataSet.Type == EtlTableType.SubDataset)
        {
            var dataSetTreeNode = await _subDatasetsService.GetSubDatasetTreeNodeAsync(dataSet, cToken);

            // The copy is placed in the same tree under the same parent as the original, so it
            // appears as a sibling of the original.
            var duplicatedDataSetTreeNode = new SubDatasetTreeNode
            {
                DatasetId = duplicatedDataSet.Id,
                ParentId = dataSetTreeNode.ParentId,
                TreeId = dataSetTreeNode.TreeId
            };

            await _db.AddAsync(duplicatedDataSetTreeNode, cToken);
        }

        // Update marks the copy and its newly attached child collections so the second save
        // inserts the fields, parameters and transformations together with the schedulers and tree
        // node.
        _db.DataSets.Update(duplicatedDataSet);
        await _db.SaveChangesAsync(cToken);

        // Direct-mode data sets read from the source at query time, so only non-direct copies get
        // an initial ETL transfer.
        if (!duplicatedDataSet.IsDirect)
        {
            await StartEtlTransferAsync(duplicatedDataSet.Id, ownerId, etl: true, cToken: cToken);
        }

        await _auditService.AddEventAuditRecordAsync(
            LoggableAction.DatasetDuplicate,
            "dataSet",
            duplicatedDataSet.Name,
            duplicatedDataSet.Id,
            "Success",
            $"Duplicated dataset from: {dataSet.Name} (ID: {dataSet.Id})");

        return duplicatedDataSet;
    }

    /// <summary>
    /// Duplicates several data sets inside a single transaction, so any exception rolls the whole
    /// batch back. Every failure is reported as the same generic message, and the original error is
    /// not passed on to the caller.
    /// </summary>
    public async Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicateDataSetsAsync(
        IReadOnlyList<DataSet> dataSets, string ownerId, CancellationToken cToken = default)
    {
        var res = await _transactionManager.CreateTransactionAsync(
            () => BulkDuplicateInnerAsync(dataSets, ownerId));

        return res.IsSuccess
            ? res
            : new FailOperationResult<BulkDuplicateDataSetsResult>("Unhandled error.");
    }

    /// <summary>
    /// Loop body for bulk duplication. It returns a map from each original data set Id to its copy,
    /// plus a map from each original field Id to the copied field entity. Callers can use the field
    /// map to re-point references such as filters onto the new fields.
    /// </summary>
    private async Task<BulkDuplicateDataSetsResult> BulkDuplicateInnerAsync(IReadOnlyList<DataSet> dataSets, string ownerId)
    {
        var result = new Dictionary<int, DataSet>();

        var originalToNewFieldsMapping = new Dictionary<int, DataSetField>();
        // Names are read once before the loop, and the copies created in earlier iterations are
        // not added to this array.
        var datasetNames = await _db.DataSets.Select(x => x.Name).ToArrayAsync();

        // All schedulers for every requested data set are fetched in one query and then split per
        // data set inside the loop.
        var dataSetLoadSchedulerDict = await _db.DataSetLoadSchedulers
            .Where(x => dataSets.Select(ds => ds.Id).Contains(x.EtlTableId))
            .ToListAsync();

        foreach (var dataSet in dataSets)
        {
            DataSet duplicatedDataSet = _mapper.Map<DataSet>(dataSet);
            duplicatedDataSet.Name = NamingHelper.GetNameToCopy(dataSet.Name, datasetNames);
            duplicatedDataSet.CreateDate = DateTime.UtcNow;
            duplicatedDataSet.OwnerId = ownerId;

            await LoadPropertiesAsync(dataSet);

            var duplicatedFields = dataSet.Fields
                .Select(originalField =>
                    new { OriginalId = originalField.Id, Duplicated = _mapper.Map<DataSetField>(originalField) })
                .ToList();

            // Keyed by the original field Id; the values are the tracked copies, whose own Ids are
            // filled in by the save a few lines below.
            originalToNewFieldsMapping.AddRange(
                duplicatedFields.ToDictionary(x => x.OriginalId, x => x.Duplicated));

            duplicatedDataSet.Fields = duplicatedFields
                .Select(x => x.Duplicated)
                .ToList();

            duplicatedDataSet.Parameters = dataSet.Parameters.Select(originalParameter => _mapper.Map<DataSetParameter>(originalParameter))
                .ToList();

            duplicatedDataSet.DataSetTransformations = dataSet.DataSetTransformations.Select(originalTransformation => _mapper.Map<DataSetTransformation>(originalTransformation))
                .ToList();

            duplicatedDataSet.DataTransferJobInfos = new List<DataTransferJobInfo>();

            await _db.DataSets.AddAsync(duplicatedDataSet);
            // This save assigns the copy's key and inserts its fields, parameters and
            // transformations, all before the schedulers that depend on it.
            await _db.SaveChangesAsync();

            var dataSetLoadSchedulerList = dataSetLoadSchedulerDict
                .Where(scheduler => scheduler.EtlTableId == dataSet.Id)
                .Select(scheduler =>
                {
                    var mappedScheduler = _mapper.Map<DataSetLoadScheduler>(scheduler);
                    // Schedulers here are attached through the DataSet navigation property rather
                    // than by setting EtlTableId, so the context supplies the foreign key on save.
                    mappedScheduler.DataSet = duplicatedDataSet;
                    return mappedScheduler;
                }).ToList();

            await _db.DataSetLoadSchedulers.AddRangeAsync(dataSetLoadSchedulerList);
            await _db.SaveChangesAsync();

            if (dataSet.Type == EtlTableType.SubDataset)
            {
                await _subDatasetsService.DuplicateSubDatasetTreeNodeAsync(dataSet, duplicatedDataSet);
            }

            if (!duplicatedDataSet.IsDirect)
            {
                await StartEtlTransferAsync(duplicatedDataSet.Id, ownerId, etl: true);
            }

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.DatasetDuplicate,
                "dataSet",
                duplicatedDataSet.Name,
                duplicatedDataSet.Id,
                "Success",
                $"Duplicated dataset from: {dataSet.Name} (ID: {dataSet.Id})");

            // Keyed by the original Id, so passing the same data set twice keeps only the last
            // copy in the result even though both are inserted.
            result[dataSet.Id] = duplicatedDataSet;
        }

        var copiedDatasets = result.Select(s => s.Value).ToArray();
        // Resource listeners are notified once with all copies after the loop, unlike the
        // single-item path, which notifies right after the first save.
        await _resourceMediator.Notify(copiedDatasets, ChangeType.Create);

        return new BulkDuplicateDataSetsResult(){ DataSetsMap = result, FieldMap = originalToNewFieldsMapping };
    }

    /// <summary>
    /// Explicit loading of the three child collections that duplication copies; each call issues
    /// its own query against the tracked entity.
    /// </summary>
    private async Task LoadPropertiesAsync(DataSet dataSet)
    {
        await _db.Entry(dataSet).Collection(x => x.Fields).LoadAsync();
        await _db.Entry(dataSet).Collection(x => x.Parameters).LoadAsync();
        await _db.Entry(dataSet).Collection(x => x.DataSetTransformations).LoadAsync();
    }

    /// <summary>
    /// Creates a data set from the API view model for the calling user. Ownership comes from the
    /// users service rather than directly from the claim. No ETL transfer is started here, because
    /// false is passed for both transfer flags.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput, ClaimsPrincipal user, CancellationToken cToken = default)
    {
        var userId = user.GetUserID();

        var ownerId = await _usersService.GetOwnerUserIdAsync(cToken, userId);

        var dataSet = _mapper.Map<DataSet>(dataSetInput);
        dataSet.OwnerId = ownerId;

        var dataSetParams = new Dictionary<string, string>();

        var dataSetFields = _mapper.Map<List<DataSetField>>(dataSetInput.DataSetFields);
        var transformations = _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations);

        // A null or empty parameter map is replaced by an empty dictionary so the inner method
        // never receives null.
        if (dataSetInput.DataSetParams is not null && dataSetInput.DataSetParams.Any())
        {
            dataSetParams = dataSetInput.DataSetParams;
        }

        var result = await CreateDataSetInnerAsync(
            userId,
            ownerId,
            dataSet,
            dataSetParams,
            dataSetFields,
            transformations,
            false,
            false,
            cToken);

        if (!result.IsSuccess)
        {
            return result;
        }

        // When the caller sent no fields, the data set is queried for a single row only to read
        // its column headers. One field row is inserted per header, typed from that header's first
        // column descriptor.
        if (!dataSetFields.Any())
        {
            var etlData = await _queryDataService.GetQueryResult(dataSet.Id,
                new QueryDataDescriptor() { TopCount = 1, SkipCount = 0 }, ownerId, cToken);

            foreach (var resultHeader in etlData.QueryHeaders)
            {
                await _db.DataSetFields.AddAsync(
                new DataSetField()
                {
                    ServerName = resultHeader.ServerName,
                    DatasetId = dataSet.Id,
                    FieldName = resultHeader.ColumnName,
                    Type = resultHeader.ColumnDescriptors[0].DotnetType
                }, cToken);
            }

            await _db.SaveChangesAsync(cToken);
        }

        // The response is built from the input field list; when fields were discovered above, that
        // list is still empty.
        var createDataSetResponse = new CreateDataSetResponse(result.Data, transformations, dataSetFields);

        return new SuccessOperationResult<CreateDataSetResponse>(createDataSetResponse);
    }

    /// <summary>
    /// Administrative create path for a chosen owner. It can start the ETL transfer, and it then
    /// fills each field's aggregation settings, type and hidden flag by querying the stored data
    /// set table.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetByAdminAsync(
        string userId,
        string ownerId,
        CreateDataSetByAdminRequest dataSetInput,
        CancellationToken cancellationToken)
    {
        var dataSet = _mapper.Map<DataSet>(dataSetInput);
        // Resetting the Id makes the context insert a new row instead of treating the mapped
        // entity as an existing one.
        dataSet.Id = 0;
        dataSet.OwnerId = ownerId;

        var documentParams = new Dictionary<string, string>();

        var dataSetFields = _mapper.Map<List<DataSetField>>(dataSetInput.DataSetFields);
        var parameters = _mapper.Map<List<DataSetParameter>>(dataSetInput.Parameters);
        var transformations = _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations);

        if (dataSetInput.DataSetParams is not null && dataSetInput.DataSetParams.Any())
        {
            // The identity Select followed by ToDictionary copies the caller's pairs into a new
            // dictionary rather than sharing the request's instance.
            documentParams = dataSetInput.DataSetParams.Select(x =>
            {
                return x;
            })
            .ToDictionary(x => x.Key, x => x.Value);
        }

        var result = await CreateDataSetInnerAsync(
            userId,
            ownerId,
            dataSet,
            documentParams,
            dataSetFields,
            transformations,
            dataSetInput.EtlTransferStart,
            dataSetInput.ForceTransferStart,
            cancellationToken);

        if (!result.IsSuccess)
        {
            return result;
        }

        result.Data.Parameters = parameters;

        // Fields that are bound to a request parameter are skipped, so their metadata stays as
        // supplied in the request.
        foreach (var field in result.Data.Fields)
        {
            if (dataSetInput.Parameters.Exists(x => x.ParameterField == field.FieldName))
            {
                continue;
            }

            // Builds SELECT field FROM the data set's table GROUP BY field, which yields distinct
            // values. For example, field Region on data set 42 becomes a grouped select of Region
            // from the data sets schema table dataset_42.
            var query = new QueryBuilder(_databaseSettings.ServerType);

            query.AppendSegment(SqlSegmentType.Select, SqlSegment.Select($"{field.FieldName}"));
            query.AppendSegment(SqlSegmentType.From, SqlSegment.From($"{ZaldeTecDbConstants.DATA_SETS_SCHEMA_NAME}.dataset_{dataSet.Id}"));
            query.AppendSegment(SqlSegmentType.GroupBy,
                SqlSegment.GroupBy($"{field.FieldName}"));

            // This limit of 10 applies only to the unparameterized query further down; the
            // parameterized branch does not use it.
            int? topCount = 10;

            if (dataSetInput.DataSetParams is not null && dataSetInput.DataSetParams.Any())
            {
                // With request parameters present but none on the data set entity, the field keeps
                // its supplied metadata and no query is run.
                if (!dataSet.Parameters.Any())
                {
                    continue;
                }

                // The grouped query is wrapped as a subquery so the data set parameters can be
                // attached to an outer SELECT *.
                var queryParam = new QueryBuilder(_databaseSettings.ServerType);
                queryParam.AppendSegment(SqlSegmentType.Select, SqlSegment.Select("*"));
                queryParam.AppendSegment(SqlSegmentType.From,
                    SqlSegment.From(QueryBuilder.WrapWithParentheses(query.ToSqlString())));

                foreach (var param in dataSet.Parameters)
                {
                    // Only parameters whose Uid string appears as a key in the request map are
                    // bound; the others are left off the query.
                    if (!dataSetInput.DataSetParams.ContainsKey(param.Uid.ToString()))
                    {
                        continue;
                    }

                    var fieldName = param.ParameterField;
                    var fields = dataSetInput.DataSetFields
                        .Where(x => x.FieldName == fieldName);
                    // The parameter's type is taken from the request field with the same name,
                    // falling back to nvarchar(max) when that field's Type is null. It is
                    // lower-cased before comparison with the type constants.
                    var type = fields.Select(field => field.Type ?? "nvarchar(max)").FirstOrDefault();

                    type = type.ToLowerInvariant();

                    // The placeholder name given at construction is replaced below by a name built
                    // from the parameter's Uid.
                    var sqlParam = new SqlParameter("@param");

                    if (type == DatabaseConstants.CLR_STRING_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.NVarChar;
                        sqlParam.Value = dataSetInput.DataSetParams[param.Uid.ToString()].ToString();
                    }
                    else if (type == DatabaseConstants.CLR_INT_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.Int;
                        sqlParam.Value = Convert.ToInt32(
                            dataSetInput.DataSetParams[param.Uid.ToString()]
                                .ToString());
                    }
                    else if (type.StartsWith(DatabaseConstants.CLR_DATE_TYPE_NAME))
                    {
                        sqlParam.SqlDbType = SqlDbType.DateTime;
                        sqlParam.Value = Convert.ToDateTime(
                            dataSetInput.DataSetParams[param.Uid.ToString()]
                                .ToString());
                    }
                    else if (type == DatabaseConstants.CLR_DATE_TIME_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.DateTime;
                        sqlParam.Value = Convert.ToDateTime(
                            dataSetInput.DataSetParams[param.Uid.ToString()]
                                .ToString());
                    }
                    else if (type == DatabaseConstants.CLR_BOOL_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.Bit;
                        sqlParam.Value = Convert.ToBoolean(
                            dataSetInput.DataSetParams[param.Uid.ToString()]
                                .ToString());
                    }
                    else if (type == DatabaseConstants.CLR_FLOAT_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.Float;
                        // Invariant culture makes "1.5" parse the same way regardless of server
                        // locale; float and double both map to SqlDbType.Float.
                        sqlParam.Value = float.Parse(
                            dataSetInput.DataSetParams[param.Uid.ToString()]
                                .ToString(), CultureInfo.InvariantCulture);
                    }
                    else if (type == DatabaseConstants.CLR_DOUBLE_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.Float;
                        sqlParam.Value =
                            double.Parse(
                                dataSetInput.DataSetParams[param.Uid.ToString()]
                                    .ToString(), CultureInfo.InvariantCulture);
                    }
                    else if (type == DatabaseConstants.CLR_DECIMAL_TYPE_NAME)
                    {
                        sqlParam.SqlDbType = SqlDbType.Decimal;
                        sqlParam.Value =
                            decimal.Parse(
                                dataSetInput.DataSetParams[param.Uid.ToString()]
                                    .ToString(), CultureInfo.InvariantCulture);
                    }

                    // For example, a parameter with Uid 3f2a… is bound as @dsparam3f2a…, which is
                    // the name the generated view or query is expected to reference.
                    sqlParam.ParameterName = $"@dsparam{param.Uid}";
                    queryParam.WithParameters(sqlParam);
                }

                var queryResult = await _queryDataService.GetQueryResult(queryParam, 1, 1, cancellationToken);

                // Only the first header of the first server result is read; an empty header list
                // leaves the field unchanged.
                var queryHeader = queryResult.ServerQueryResults[0].QueryHeaders.FirstOrDefault();
                if (queryHeader is null)
                {
                    continue;
                }

                // Metadata is copied from the first column descriptor, since the query selects
                // exactly one column.
                field.DefaultAggregation = queryHeader.ColumnDescriptors[0].DefaultAggregation;
                field.AllowedAggregations = queryHeader.ColumnDescriptors[0].AllowedAggregations;
                field.Type = queryHeader.ColumnDescriptors[0].DotnetType;
                field.Hidden = queryHeader.ColumnDescriptors[0].Hidden;

                continue;
            }

            // The ToSqlStringArguments feature is what lets the Top limit below be applied when
            // the SQL is rendered.
            var queryBuilder = new QueryBuilder(_databaseSettings.ServerType, QueryBuilderFeatures.ToSqlStringArguments);
            queryBuilder.AppendSegment(SqlSegmentType.Select, SqlSegment.Select("*"));
            queryBuilder.AppendSegment(SqlSegmentType.From, SqlSegment.From(QueryBuilder.WrapWithParentheses(query.ToSqlString())));

            var queryBuilderArguments = new ToSqlStringArguments() { TopCount = new Top(topCount) };

            var etlData = await _queryDataService.GetQueryResult(queryBuilder, 1, 1, cancellationToken, queryBuilderArguments);

            var queryHeaders = etlData.ServerQueryResults[0].QueryHeaders.FirstOrDefault();

            if (queryHeaders is null)
            {
                continue;
            }

            field.DefaultAggregation = queryHeaders.ColumnDescriptors[0].DefaultAggregation;
            field.AllowedAggregations = queryHeaders.ColumnDescriptors[0].AllowedAggregations;
            field.Type = queryHeaders.ColumnDescriptors[0].DotnetType;
            field.Hidden = queryHeaders.ColumnDescriptors[0].Hidden;
        }

        // One save persists every metadata change the context is tracking from the loop above.
        await _db.SaveChangesAsync(cancellationToken);
        var createDataSetResponse = new CreateDataSetResponse(result.Data, transformations, dataSetFields);

        return new SuccessOperationResult<CreateDataSetResponse>(createDataSetResponse);
    }

    /// <summary>
    /// Shared create step for both public paths. It validates headers for Dataset and SubDataset
    /// types, then inserts the record, parameter view, fields and transformations in one
    /// transaction. After commit it notifies listeners and audits the creation.
    /// </summary>
    private async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetInnerAsync(
        string userId,
        string ownerId,
        DataSet dataSet,
        Dictionary<string, string> dataSetParams,
        List<DataSetField> dataSetFields,
        List<DataSetTransformation> transformations,
        bool etlTransferStart,
        bool forceTransferStart,
        CancellationToken cancellationToken)
    {
        // The is-pattern binds before the &&, so the header check runs only for Dataset and
        // SubDataset types; other types skip it entirely.
        if (dataSet.Type is EtlTableType.Dataset or EtlTableType.SubDataset && !await CheckTransformationHeadersAsync(dataSet.DataSourceId, cancellationToken))
        {
            return new FailOperationResult<CreateDataSetResponse>(_dataSourcesLocalizer[DataSourcesApiController.UNAVAILABLE_IMPORT]);
        }

        var createDSResult = await _transactionManager.CreateTransactionAsync(async () =>
        {
            var allDatasetNames = await _db.DataSets.Select(x => x.Name).ToArrayAsync(cancellationToken);

            // The requested name is run through the same copy-naming helper as duplication, so
            // creating with an existing name yields a distinct name.
            dataSet.Name = NamingHelper.GetNameToCopy(dataSet.Name, allDatasetNames);

            await _db.DataSets.AddAsync(dataSet, cancellationToken);
            // Saving here assigns dataSet.Id, which the parameter view, the field rows and the
            // transfer below all need.
            await _db.SaveChangesAsync(cancellationToken);

            await _queryDataService.TryCreateViewForParameters(dataSetParams, dataSet, cancellationToken);

            foreach (var field in dataSetFields)
            {
                // New field entities are built with only the listed properties and the new
                // DatasetId, so any Id or data set link on the input objects is not carried over.
                var newField = new DataSetField
                {
                    DatasetId = dataSet.Id,
                    FieldDescription = field.FieldDescription,
                    FieldName = field.FieldName,
                    ServerName = field.ServerName,
                    DefaultAggregation = field.DefaultAggregation,
                    AllowedAggregations = field.AllowedAggregations,
                    Type = field.Type,
                    SchemaName = field.SchemaName,
                    Hidden = field.Hidden,
                    FieldOrdinalPosition = field.FieldOrdinalPosition
                };

                await _db.DataSetFields.AddAsync(newField, cancellationToken);
            }

            foreach (var transformation in transformations)
            {
                await _db.DataSetTransformations.AddAsync(transformation, cancellationToken);
            }

            await _db.SaveChangesAsync(cancellationToken);

            // A transfer starts only when requested and the data set is not direct; it is started
            // inside the transaction, before commit.
            if (etlTransferStart && !dataSet.IsDirect)
            {
                await StartEtlTransferAsync(dataSet.Id, userId, etl: true, cToken: cancellationToken);
            }

            // The stored entity is re-read by key and becomes the repository result of the
            // transaction.
            return await _db.DataSets.FindAsync(new object[] { dataSet.Id }, cancellationToken: cancellationToken);
        });

        if (!createDSResult.IsSuccess)
        {
            return new FailOperationResult<CreateDataSetResponse>(_dataSetLocalizer[DataSetsApiController.DATASET_WAS_NOT_CREATED]);
        }

        if (createDSResult.IsSuccess)
        {
            // The input field list, not the rows inserted above, is attached to the in-memory
            // entity before listeners see it.
            dataSet.Fields = dataSetFields;
            // Empty strings in these optional column and table names are normalised to null on the
            // in-memory entity passed to listeners.
            dataSet.NameColumn = dataSet.NameColumn == string.Empty ? null : dataSet.NameColumn;
            dataSet.ParameterColumn = dataSet.ParameterColumn == string.Empty ? null : dataSet.ParameterColumn;
            dataSet.UniteTableName = dataSet.UniteTableName == string.Empty ? null : dataSet.UniteTableName;
            dataSet.UniteTableColumnName = dataSet.UniteTableColumnName == string.Empty ? null : dataSet.UniteTableColumnName;

            await _resourceMediator.Notify(dataSet, ChangeType.Create, cancellationToken);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.DatasetCreate,
                ObjectTypes.DataSet,
                dataSet.Name,
                dataSet.Id,
                "Success",
                $"Created dataset: {dataSet.Name} (ID: {dataSet.Id})");

            return new SuccessOperationResult<CreateDataSetResponse>(createDSResult.RepoResult);
        }

        return new FailOperationResult<CreateDataSetResponse>(_dataSetLocalizer[DataSetsApiController.DATASET_WAS_NOT_CREATED]);
    }

    /// <summary>
    /// Reads the column list of the source's temporary-table query with a zero-row limit, so only
    /// headers come back. It returns false when no header passes EtlHelper.CheckProhibitedSymbols,
    /// which makes creation fail with the unavailable-import message.
    /// </summary>
    private async Task<bool> CheckTransformationHeadersAsync(int dataSourceId, CancellationToken cToken)
    {
        var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();
        var listOfFieldsQuery = await dataWarehouse.GetTempTableQuery(dataSourceId, limitZero: true, cToken: cToken);
        var result = await dataWarehouse.GetDataWarehouseQueryResult(listOfFieldsQuery, limit: 1, limitZero: true, cToken);
        // The first row of the query result is treated as the list of column names.
        var listOfFields = result.QueryData.QueryResult[0].ToList();

        // Counts headers for which the helper returns true. For example, three headers with one
        // passing gives 1, so the method returns true; zero passing gives false.
        var nonSymbolicFields = listOfFields.Where(f => EtlHelper.CheckProhibitedSymbols(f)).Count();

        if (nonSymbolicFields == 0)
        {
            return false;
        }

        return true;
    }
}
