/*
 * Builds a small preview of a data set with its transformations applied, and exposes an endpoint
 * that creates a calendar data set. GetJoinablePreviewData takes its transformation list from the
 * request model or from the stored rows, then branches on the data source category. A DB source
 * runs its query string on the source itself, unless a join or union target needs the data
 * warehouse: then the steps before that join go into a warehouse temp table, and the rest run
 * there. Other sources are read from warehouse temp tables. CreateCalendarAsync passes the work to
 * a service and maps the resulting status to an HTTP response.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using Microsoft.Extensions.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Helpers;
using ZaldeTec.UserAuth;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.SerializationTypes;
using Microsoft.AspNetCore.Http.Features;
using ZaldeTec.Database;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.QueryBuilders;
using QueryBuilder = ZaldeTec.QueryBuilders.QueryBuilder;
using System.Security.Claims;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Etl;
using NLog;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Extensions;
using ZaldeTec.Middlewares;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;

namespace ZaldeTec.ApiControllers.DataSets;

/// <summary>
/// API controller for DataSets
/// </summary>
public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Returns preview rows for the data set after its transformations, with FieldData set to the
    /// columns of the untransformed base query. Returns an empty QueryData when a DB source has no
    /// query string.
    /// </summary>
    private async Task<QueryData> GetJoinablePreviewData(DataSet dataSet, TransformationCheckViewModel model, CancellationToken cToken = default)
    {
        // Get Data Source handler
        var dataSourceHandler = DataHandlersService
            .GetDataHandler(dataSet.DataSource)
            .ToIDataSource();

        // Prepare transformations list
        List<DataSetTransformationViewModel> transformations = [];
        
        // A non-empty list in the model replaces the stored transformations entirely. A null or
        // empty list falls back to the saved ones.
        if (model?.Transformations?.Count > 0)
        {
            transformations = model.Transformations; 
        }
        else
        {
            // Stored transformations are matched on EtlTableId equal to the data set id and sorted
            // by SortOrder. The order matters because later steps build on earlier ones, and the
            // DB branch splits the list at a position index.
            var dbDataSetTransformations = await Db.DataSetTransformations
                .Where(t => t.EtlTableId == dataSet.Id)
                .OrderBy(t => t.SortOrder)
                .ToListAsync(cToken);
            
            foreach (var transformation in dbDataSetTransformations)
            {
                // TransformType is stored as text and parsed with Enum.Parse. An unknown or
                // differently cased name throws ArgumentException, which aborts the whole preview.
                transformations.Add(
                    new DataSetTransformationViewModel
                    {
                        SortOrder = transformation.SortOrder,
                        TransformationType = Enum.Parse<DataSetTransformationType>(transformation.TransformType),
                        TransformationParams = transformation.TransformationTyped
                    });
            }
        }

        // Derive scope for query construction logging
        var mScopeQueryConstruction = _traceEventsLogger.DeriveTraceEventsLogScope("Construct get joinable preview data query");

        #region Get query for direct Data Sets (with QueryString)

        // DB sources run their SQL on the source's own database; every other category takes the
        // warehouse path further down.
        if (dataSourceHandler.DataSourceCategory == DataSourceCategory.DB)
        {
            string? baseQueryString;

            // A query string sent in the model wins. Otherwise the data set parameter named
            // "QueryString" is used.
            if (string.IsNullOrEmpty(model.QueryString))
            {
                // Get queryString from Data Set parameters
                baseQueryString = (await Db.DataSetParameters
                    .FirstOrDefaultAsync(f => f.EtlTableId == dataSet.Id && f.Name == "QueryString"))?.Value;
            }
            else
            {
                baseQueryString = model.QueryString;
            }

            // Without any query string there is nothing to run, so an empty result is returned
            // before any query is executed.
            if (baseQueryString == null)
            {
                return new QueryData();
            }

            // Prepare base query
            var dsp = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);

            // Get result query
            var queryData = (await QueryDataService.GetQueryResultAsync(dataSet, dsp, maxRows: 1, noCache: false, cToken: cToken)).QueryData;
            // The one-row query (maxRows: 1, cache allowed) is only a probe for column metadata.
            // Its fields feed query construction and the FieldData returned at the end.
            var fields = queryData.FieldData
                .Select(s => new DataSetFieldViewModel()
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                })
                .ToList();

            #region DataWarehouse fallback on Joined/Union processing

            // Get DataWarehouse handler
            var dataWarehouse = DataHandlersService.GetDefaultDataWarehouseHandler();

            // Get first Joined/Union Data Set requiring DataWarehouse, else null
            var joinUnionTransformations = transformations.Where(w => w.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union);
            // Every join or union transformation must carry a TargetDataSetId. Calling .Value
            // throws InvalidOperationException when it is null.
            var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId.Value).ToArray();
            var joinUnionDataSets = await Db.DataSets
                .Where(w => joinUnionDataSetIds.Contains(w.Id))
                .Include(i => i.DataSource).ToArrayAsync(cToken);
            // The helper weighs whether this data set is direct against the join and union
            // targets. A null result means the whole chain can run on the source database.
            var firstDwhJoinUnionDataSet = JoinUnionCompatibilityHelper
                .GetFirstDataSetRequiringDataWarehouse(dataSet.IsDirect, joinUnionTransformations, joinUnionDataSets);

            // Prepare query builder
            var queryStringBuilder = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);
            QueryResult queryResult = null;
            var dataSource = dataSet.DataSource;

            if (firstDwhJoinUnionDataSet != null)
            {
                // Locates the first join or union step aimed at the data set that needs the
                // warehouse, and its position. Example: [filter, rename, join(X), sort] with X
                // needing the warehouse gives index 2.
                var joinUnionTransform = transformations.First(f =>
                    f.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union &&
                    f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);
                var joinUnionIndex = transformations.IndexOf(joinUnionTransform);

                // Continuing the example, dsv is [filter, rename]: the steps that can still run on
                // the source before the data moves.
                var dsv = transformations.Take(joinUnionIndex).ToList();

                var baseQuery = await dataSourceHandler.ConstructQueryByTransformations(
                    queryStringBuilder,
                    dataSource,
                    fields,
                    dsv,
                    cToken: cToken);
                
                // Materialises the partially transformed source query into a warehouse temp table.
                // The temp-table query below then reads it back by data source id.
                await dataWarehouse.LoadDatabaseDataIntoTempTable(dataSet, baseQuery, true, cToken: cToken);

                var joinUnionDfrQueryStringBuilder = await dataWarehouse
                    .GetTempTableQuery(dataSource.Id, null, true, true, cToken: cToken) as QueryBuilder;
                // Skip starts at the join itself, so remaining is [join(X), sort] in the example,
                // and the join runs inside the warehouse.
                var remainingTransformations = transformations.Skip(joinUnionIndex).ToList();

                // The warehouse connection string is passed along so the remaining steps are built
                // against the warehouse, not the source.
                var joinUnionDfrQueryString = dataWarehouse.GetDataWarehouseConnectionString();
                var joinUnionDfrQuery = await dataWarehouse.ConstructQueryByTransformations(
                    joinUnionDfrQueryStringBuilder,
                    dataSource, 
                    fields,
                    remainingTransformations,
                    connectionString: joinUnionDfrQueryString, 
                    cToken: cToken);

                // The construction scope is completed before execution starts, so the two phases
                // are traced separately; the using block disposes the execution scope.
                mScopeQueryConstruction.Log($"Result query: {joinUnionDfrQuery}");
                mScopeQueryConstruction.Complete();
                
                // Derive scope for query execution logging
                using (var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    mScopeExecute.Log("Limit: 100 rows");
                    // The DB branch previews at most 100 rows, while the warehouse branch below
                    // uses 20.
                    queryResult = await dataWarehouse.GetDataWarehouseQueryResult(joinUnionDfrQuery, maxRows: 100, cToken: cToken);
                }
            }
            else
            {
                var query = await dataSourceHandler.ConstructQueryByTransformations(
                    queryStringBuilder, 
                    dataSource,
                    fields,
                    transformations,
                    cToken: cToken);
                
                mScopeQueryConstruction.Log($"Result query: {query}");
                mScopeQueryConstruction.Complete();
                
                // Derive scope for query execution logging
                using (var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    // No join or union needs the warehouse, so the full transformation list runs
                    // on the source in one query.
                    queryResult = await EtlQueryDataService.GetQueryResultAsync(dataSet, query, maxRows: 100, cToken: cToken);
                }
            }

            #endregion

            // FieldData is overwritten with the probe's base fields, so the columns reported are
            // those of the base query, even if transformations add or rename columns.
            var qResult = queryResult.QueryData;
            qResult.FieldData = fields.Select(s => new QueryFieldData()
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType
                
            }).ToList();

            return qResult;
        }

        #endregion

        #region Get query for DWH-based Data Sets

        // Sources that are not DB are read from data already loaded into warehouse temp tables.
        var database = DataHandlersService.GetDefaultDataWarehouse();
        var dataHandler = DataHandlersService.GetDefaultDataWarehouseHandler();
        QueryBuilder? builder;

        try
        {
            // Get base query for current DataSet
            if (dataSourceHandler.DataSourceCategory == DataSourceCategory.File)
            {
                // File sources look up a temp table keyed by both data source id and data set id.
                // Other sources pass null for the data set id.
                builder = await database
                    .GetTempTableQuery(dataSet.DataSource.Id, (int?)dataSet.Id, true, false, cToken: cToken) as QueryBuilder;
            }
            else
            {
                builder = await database
                    .GetTempTableQuery(dataSet.DataSource.Id, null, true, false, cToken: cToken) as QueryBuilder;
            }

            string? baseQueryString = database.GetDataWarehouseConnectionString();
            // A one-row warehouse probe converted with ToEtlQueryResult supplies the field list
            // used to build the transformation query.
            var baseQueryResult = (await database.GetDataWarehouseQueryResult(builder, maxRows: 1, cToken: cToken)).QueryData.ToEtlQueryResult(null);
            var fields = baseQueryResult.Fields.ToList();

            // No cancellation token is passed here, unlike the other awaited calls in this path.
            var query = await database.ConstructQueryByTransformations(
                builder,
                dataSet.DataSource,
                fields, 
                transformations,
                connectionString: baseQueryString);

            mScopeQueryConstruction.Log($"Result query: {query}");
            mScopeQueryConstruction.Complete();
            
            // Derive scope for query execution logging
            using (var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
            {
                // At most 20 rows are returned. FieldData is then replaced with the probe fields,
                // as in the DB branch.
                var queryResult = (await EtlQueryDataService.GetQueryResultAsync(dataSet, query, maxRows: 20, cToken: cToken)).QueryData;
                queryResult.FieldData = fields.Select(s => new QueryFieldData()
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();

                return queryResult;
            }
        }
        catch
        {
            // Any exception in the try block, including cancellation, leads to exactly one repeat
            // of the same steps. An exception thrown here reaches the caller.
            if (dataSourceHandler.DataSourceCategory == DataSourceCategory.File)
            {
                builder = await database
                    .GetTempTableQuery(dataSet.DataSource.Id, (int?)dataSet.Id, true, false, cToken: cToken) as QueryBuilder;
            }
            else
            {
                builder = await database
                    .GetTempTableQuery(dataSet.DataSource.Id, null, true, false, cToken: cToken) as QueryBuilder;
            }
            var baseQueryString = database.GetDataWarehouseConnectionString();
            var baseQueryResult = (await database.GetDataWarehouseQueryResult(builder, maxRows: 1, cToken: cToken)).QueryData.ToEtlQueryResult(null);
            var fields = baseQueryResult.Fields.ToList();

            var query = await database.ConstructQueryByTransformations(
                builder,
                dataSet.DataSource,
                fields, 
                transformations,
                connectionString: baseQueryString);

            mScopeQueryConstruction.Log($"Result query: {query}");
            mScopeQueryConstruction.Complete();
            
            // Derive scope for query execution logging
            using (var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
            {
                var queryResult = (await EtlQueryDataService.GetQueryResultAsync(dataSet, query, maxRows: 20, cToken: cToken)).QueryData;
                queryResult.FieldData = fields.Select(s => new QueryFieldData()
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();

                return queryResult;
            }
        }

        #endregion
    }

    /// <summary>
    /// Create DataSet from calendar
    /// </summary>
    /// <response code="200">DataSet successfully created.</response>
    /// <response code="404">No DataSets found.</response>
    /// <response code="403">Current user has no permissions to view given DataSets.</response>
    [HttpPost("dataset/calendar")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> CreateCalendarAsync([FromBody]CalendarViewModel calendarInput)
    {
        try
        {
            // The service receives the current user for permission checks and a default token, so
            // an aborted request does not cancel the creation.
            var operationResult = await _calendarDataSetsService.CreateCalendarAsync(calendarInput, User, default);

            // Each operation status maps to a response. Success returns 200 with the service
            // result wrapped in a SuccessResponse.
            switch (operationResult.Status)
            {
                case StatusOperation.Success:
                    return Ok(new SuccessResponse(Localizer["DataSetWasCreatedSuccessfully"], operationResult.Result));
                case StatusOperation.Exception:
                    // The service's exception message goes back as a 400 body.
                    return BadRequest(new ErrorResponse(operationResult.Exception.Message));
                case StatusOperation.AccessDenied:
                    return new JsonResult(new ErrorResponse(
                        LocalizerShared["AccessDenied"]))
                    {
                        StatusCode = StatusCodes.Status403Forbidden
                    };
                // Conflict becomes 409 with the shared "DataIsLoading" text.
                case StatusOperation.Conflict:
                    return new JsonResult(new ErrorResponse(
                        LocalizerShared["DataIsLoading"]))
                    {
                        StatusCode = StatusCodes.Status409Conflict
                    };
                // Every status not listed above, not only a missing data set, is reported as 404.
                default:
                    return new JsonResult(new ErrorResponse(
                        Localizer["NotFound"]))
                    {
                        StatusCode = StatusCodes.Status404NotFound
                    };
            }
        }
        catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Redirect)
        {
            // Only a missing token whose action is Redirect is handled here. Other
            // TokenMissingException actions and all other exceptions propagate.
            _logger.LogInformation("Redirect to get TGS for external service.");
            // RedirectPreserveMethod sends a 307, so the client repeats the POST with its body.
            // The callback link points back to this endpoint, and the memory key from the
            // exception is passed along.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/calendar&memoryKey={e.MemoryKey}");
        }
    }
}
