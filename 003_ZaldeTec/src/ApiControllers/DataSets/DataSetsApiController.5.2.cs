/*
 * Builds a preview of a data set's rows with its transformations applied, and exposes an endpoint
 * that creates a calendar data set. GetJoinablePreviewData takes the transformations from the
 * request or from storage, then branches on the source category. For database sources it runs the
 * base query through the source handler, and may split the chain at the first join or union that
 * targets a non-direct data set. In that case the first part is loaded into a data-warehouse temp
 * table and the rest runs there. Other sources are read from a warehouse temp table.
 * CreateCalendarAsync hands the work to a service and maps its status to an HTTP response.
 */
using AutoMapper;
using FluentValidation;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit;
using ZaldeTec.ApiControllers.Attributes;
using ZaldeTec.ApiControllers.Helpers;
using ZaldeTec.Core;
using ZaldeTec.Core.CalendarEventsRequest.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.HangfireJobs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Scheduler;
using ZaldeTec.Core.Stubs;
using ZaldeTec.Core.Sun;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Handlers.Sources;
using ZaldeTec.DataHandlers.Sources;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Constants.Apps;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.EtlServices.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Acl.ColumnVisibility.Conditions;
using ZaldeTec.SerializationTypes.Audit;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.Services.CalendarHolidaysValues;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.Acl.ColumnVisibility;
using ZaldeTec.ViewModels.DataSet.Acl.RowsVisibility;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Refresh;
using ZaldeTec.ViewModels.Requests;
using System.Linq.Expressions;
using System.Net;
using DataSetBLL = ZaldeTec.BLL.DataSet;
using static ZALDETEC.Infrastructure.Constants.DataSets.DataSetParameterKeys;
using static ZaldeTec.Infrastructure.Constants.DataSets.ParameterKeys;
using ZaldeTec.ViewModels.ETL;
using ZaldeTec.DataHandlers.Interfaces;
using static ZALDETEC.Infrastructure.Constants.Attachments.Special;
using static ZALDETEC.Infrastructure.Constants.EmailTemplate.Special.NotificationReciever;
using BLL;

namespace ZaldeTec.ApiControllers.DataSets;

/// <summary>
/// API for managing datasets and its data.
/// </summary>
public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Returns an empty QueryData when a database source has no base query. Otherwise it returns up
    /// to 100 rows for database sources and 20 for other sources. In each case FieldData is
    /// overwritten with the column list taken from a one-row probe query.
    /// </summary>
    private async Task<QueryData> GetJoinablePreviewData(DataSet dataSet, TransformationCheckViewModel model, CancellationToken cToken = default)
    {
        var dataSourceHandler = DataHandlersService.GetDataSourceHandler(dataSet, true);

        var transformations = new List<DataSetTransformationViewModel>();
        // A null model, null Transformations or an empty list all make the null-lifted comparison
        // false, so the stored transformations are used instead.
        if (model?.Transformations?.Count > 0)
        {
            transformations = model.Transformations;
        }
        else
        {
            // Stored transformations come back ordered by SortOrder. Enum.Parse throws if a stored
            // TransformType is not a member name of DataSetTransformationType.
            transformations = await Db.DataSetTransformations.Where(t => t.EtlTableId == dataSet.Id).OrderBy(t => t.SortOrder)
    .Select(h => new DataSetTransformationViewModel
    {
        SortOrder = h.SortOrder,
        TransformationType = Enum.Parse<DataSetTransformationType>(h.TransformType),
        TransformationParams = h.TransformationTyped,
    }).ToListAsync(cToken);
        }

        // This scope is completed in each branch only after the final constructed query has been
        // logged to it.
        var mScopeQueryConstruction = QueryLogger.DeriveTraceEventsLogScope("Construct get joinable preview data query");
        if (dataSourceHandler.DataSourceCategory == DataSourceCategory.Database)
        {
            string baseQueryString;
            // A query string in the request takes precedence over the stored "QueryString"
            // parameter of the data set.
            if (string.IsNullOrEmpty(model?.QueryString) == true)
            {
                var paramQuery = await Db.DataSetParameters.FirstOrDefaultAsync(f => f.EtlTableId == dataSet.Id && f.Name == "QueryString");
                baseQueryString = paramQuery?.Value;
            }
            else
            {
                baseQueryString = model.QueryString;
            }

            if (baseQueryString is null)
            {
                return new QueryData();
            }

            var queryStringBuilder = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);

            // Runs the base query limited to one row, only to learn its column metadata for
            // building transformations.
            var queryData = (await QueryDataService.GetQueryResultAsync(dataSet, queryStringBuilder, 1, false, true, cToken)).QueryData;
            var fields = queryData.FieldData.Select(s => new DataSetFieldViewModel()
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType,
            })
                .ToList();

            var dataWarehouse = DataHandlersService.GetDefaultDataWarehouseHandler();

            var joinUnionTransformations = transformations.Where(w => w.TransformationType is DataSetTransformationType.Join or DataSetTransformationType.Union);

            // Maps each join or union target id to the SortOrder of its first occurrence. Grouping
            // first keeps ToDictionary from throwing on a target that appears twice. For example,
            // a join to 7 at order 2 and a union to 7 at order 5 give 7→2.
            var joinUnionTransformationsOrder = joinUnionTransformations.GroupBy(g => g.TransformationParams.TargetDataSetId)
                .Select(s => s.First())
                .ToDictionary(k => k.TransformationParams.TargetDataSetId, v => v.SortOrder);
            var joinUnionDataSetIds = joinUnionTransformations.Select(s => (int)s.TransformationParams.TargetDataSetId).ToArray();
            // Only non-direct target data sets are loaded, and only these can force part of the
            // chain into the warehouse.
            var joinUnionDataSets = await Db.DataSets.Where(w => joinUnionDataSetIds.Contains(w.Id) && w.IsDirect == false).ToArrayAsync(cToken);
            // Picks the qualifying target whose first join or union has the lowest SortOrder. For
            // example, targets 7→2 and 9→1 pick 9. The result is null when no target qualifies,
            // which selects the single-source path below.
            var firstDwhJoinUnionDataSet = joinUnionDataSets.MinBy(o => joinUnionTransformationsOrder[o.Id]);

            // This is a separate builder over the same base query, which the transformation steps
            // replace with their output.
            var tableName = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);

            QueryResult query = null;
            var datasource = dataSet.DataSource;
            if (firstDwhJoinUnionDataSet != null)
            {
                var joinUnion = transformations
                    .First(f => (f.TransformationType == DataSetTransformationType.Join || f.TransformationType == DataSetTransformationType.Union) &&
                        f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id)!;
                // The split is made by position in the list, not by SortOrder.
                var joinUnionIndex = transformations.IndexOf(joinUnion);
                // Transformations before the split run at the source. For example, [Filter,
                // Rename, Join→9, Filter] has index 2, so Filter and Rename run at the source, and
                // Join and the last Filter run in the warehouse.
                var firstDwhJoinUnionTransformations = transformations.Take(joinUnionIndex).ToList();

                tableName = await dataSourceHandler.ConstructQueryByTransformations(
                    tableName,
                    datasource,
                    fields,
                    firstDwhJoinUnionTransformations,
                    forPreview: true,
                    cToken: cToken);

                // Materialises the partially transformed source result in a preview temp table, so
                // the join or union can run against warehouse data.
                await dataWarehouse.LoadDatabaseDataIntoTempTable(dataSet, tableName, forPreview: true, cToken: cToken);

                // Replaces the builder with a query over that temp table, addressed by the data
                // source id.
                tableName = await dataWarehouse.GetTempTableQuery(datasource.Id, forceLoadColumnInfo: true, forPreview: true, cToken: cToken);

                // Skip keeps the join or union itself, so it is applied inside the warehouse.
                var secondDwhTransformations = transformations.Skip(joinUnionIndex).ToList();

                var dataWarehouseConnectionString = dataWarehouse.GetDataWarehouseConnectionString();

                var query2 = await dataWarehouse.ConstructQueryByTransformations(
                    tableName,
                    datasource,
                    fields,
                    secondDwhTransformations,
                    dataWarehouseConnectionString,
                    forPreview: true,
                    cToken: cToken);

                QueryLogger.Log(mScopeQueryConstruction, $"Result query: {query2}");
                mScopeQueryConstruction.Complete();

                using (var mScopeExecute = QueryLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    QueryLogger.Log(mScopeExecute, $"Limit: 100 rows");
                    query = await dataWarehouse.GetDataWarehouseQueryResult(query2, 100, true, cToken);
                }
            }
            else
            {
                // No non-direct join or union target exists, so the whole chain is built and
                // executed against the source.
                tableName = await dataSourceHandler.ConstructQueryByTransformations(
                    tableName,
                    datasource,
                    fields,
                    transformations,
                    forPreview: true,
                    cToken: cToken);

                QueryLogger.Log(mScopeQueryConstruction, $"Result query: {tableName}");
                mScopeQueryConstruction.Complete();

                using (var mScopeExecute = QueryLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    query = await QueryDataService.GetQueryResultAsync(dataSet, tableName, 100, true, true, cToken);
                }
            }

            var result = query.QueryData;
            // The returned field list describes the base query's columns from the probe, not
            // columns added or renamed by transformations.
            result.FieldData = fields.Select(s => new QueryFieldData()
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType,
            })
                .ToList();

            return result;
        }
        else
        {
            var dataWarehouse = DataHandlersService.GetDefaultDataWarehouse();
            var handler = DataHandlersService.GetDefaultDataWarehouseHandler();

            try
            {
                // A CSV temp table is addressed by both data source id and data set id; other
                // sources use the data source id alone.
                var queryStringBuilder = dataSourceHandler.DataSourceCategory == DataSourceCategory.Csv
                    ? await dataWarehouse.GetTempTableQuery(dataSet.DataSource.Id, dataSet.Id, forceLoadColumnInfo: true, cToken: cToken)
                    : await dataWarehouse.GetTempTableQuery(dataSet.DataSource.Id, forceLoadColumnInfo: true, cToken: cToken);

                var dataWarehouseConnectionString = dataWarehouse.GetDataWarehouseConnectionString();

                // A one-row warehouse probe supplies the field list, converted to the ETL result
                // shape that transformation building expects.
                var testQueryResult = (await dataWarehouse.GetDataWarehouseQueryResult(queryStringBuilder, 1, true, cToken)).QueryData
                    .ToEtlQueryResult();

                var fields = testQueryResult.Fields.ToList();

                var query = await dataWarehouse.ConstructQueryByTransformations(
                    queryStringBuilder,
                    dataSet.DataSource,
                    fields,
                    transformations,
                    dataWarehouseConnectionString,
                    forPreview: true);

                QueryLogger.Log(mScopeQueryConstruction, $"Result query: {query}");
                mScopeQueryConstruction.Complete();

                using (var mScopeExecute = QueryLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    // Fetches at most 20 rows of the transformed query.
                    var queryData = (await QueryDataService.GetQueryResultAsync(dataSet, query, 20, false, false, default)).QueryData;
                    queryData.FieldData = fields.Select(s => new QueryFieldData()
                    {
                        FieldType = s.FieldType,
                        ColumnName = s.ColumnName,
                        ColumnAlias = s.ColumnAlias,
                        DataType = s.DataType,
                    })
                    .ToList();

                    return queryData;
                }
            }
            catch
            {
                // Any exception from the try block leads to one repeat of the same steps, this
                // time passing cToken to the final query. An exception raised here propagates to
                // the caller.
                var queryStringBuilder = dataSourceHandler.DataSourceCategory == DataSourceCategory.Csv
                    ? await dataWarehouse.GetTempTableQuery(dataSet.DataSource.Id, dataSet.Id, forceLoadColumnInfo: true, cToken: cToken)
                    : await dataWarehouse.GetTempTableQuery(dataSet.DataSource.Id, forceLoadColumnInfo: true, cToken: cToken);

                var dataWarehouseConnectionString = dataWarehouse.GetDataWarehouseConnectionString();

                var testQueryResult = (await dataWarehouse.GetDataWarehouseQueryResult(queryStringBuilder, 1, true, cToken)).QueryData
                    .ToEtlQueryResult();

                var fields = testQueryResult.Fields.ToList();

                var query = await dataWarehouse.ConstructQueryByTransformations(
                    queryStringBuilder,
                    dataSet.DataSource,
                    fields,
                    transformations,
                    dataWarehouseConnectionString,
                    forPreview: true);

                QueryLogger.Log(mScopeQueryConstruction, $"Result query: {query}");
                mScopeQueryConstruction.Complete();

                using (var mScopeExecute = QueryLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query"))
                {
                    var queryData = (await QueryDataService.GetQueryResultAsync(dataSet, query, 20, false, false, cToken)).QueryData;
                    queryData.FieldData = fields.Select(s => new QueryFieldData()
                    {
                        FieldType = s.FieldType,
                        ColumnName = s.ColumnName,
                        ColumnAlias = s.ColumnAlias,
                        DataType = s.DataType,
                    })
                    .ToList();

                    return queryData;
                }
            }
        }
    }

    /// <summary>
    /// Creates a calendar data set. Success returns 200 with the service result. Warning returns
    /// 400 with the exception message, AccessError returns 403, and TokenRequired returns 409. Any
    /// other status returns 404.
    /// </summary>
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    [HttpPost("dataset/calendar")]
    public async Task<IActionResult> CreateCalendarAsync([FromBody] CalendarViewModel calendarInput)
    {
        try
        {
            // The current user principal is passed so the service can make its own access
            // decision.
            var operationResult = await _calendarDataSetsService.CreateCalendarAsync(calendarInput, User);

            return operationResult.Status switch
            {
                StatusOperation.Success => Ok(new SuccessResponse(Localizer["DataSetWasCreatedSuccessfully"], operationResult.Result)),
                StatusOperation.Warning => BadRequest(new ErrorResponse(operationResult.Exception.Message)),
                StatusOperation.AccessError => new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"])) { StatusCode = (int)HttpStatusCode.Forbidden },
                StatusOperation.TokenRequired => new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"])) { StatusCode = 409 },
                _ => new JsonResult(new ErrorResponse(Localizer["NotFound"])) { StatusCode = (int)HttpStatusCode.NotFound },
            };
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            // Only a missing token whose action is Redirect is handled here; other
            // TokenMissingException cases propagate.
            _logger.LogInformation("Redirect to get TGS for external service.");
            // RedirectPreserveMethod issues a 307, so the client repeats the POST at the token
            // endpoint. The callback link points back to this route, and the memory key from the
            // exception is passed along with it.
            return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/calendar&memoryKey=" + ex.MemoryKey);
        }
    }
}
