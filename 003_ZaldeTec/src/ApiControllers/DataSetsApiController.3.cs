/*
 * Builds a preview of a data set with its transformations applied, and exposes an endpoint that
 * creates a calendar. For database sources, the preview reads the base SQL once for a single row
 * to learn its columns. When a join or union targets a data set whose IsDirect is false, the
 * transformation list is split at that step. The first part runs on the source and its result is
 * loaded into a warehouse temp table. The rest runs in the default data warehouse. Other sources
 * read from the warehouse temp table instead. The calendar endpoint hands off to the data sets
 * service and turns its status into an HTTP result.
 */
using System.Web;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using System.Security.Claims;
using ZaldeTec.Core.Conventer;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.JobAttributes;
using ZaldeTec.Middlewares;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Etl;
using QLicenseCore;
using RestoreResult = ZaldeTec.DataHandlers.RestoreResult;

namespace ZaldeTec.ApiControllers;

public sealed partial class DataSetsApiController : ControllerBase
{
    #region Helpers
    /// <summary>
    /// Returns at most 100 rows on the database path and 20 rows otherwise. In both cases FieldData
    /// is replaced by the columns read before any transformation, not the columns of the
    /// transformed result.
    /// </summary>
    private async Task<QueryData> GetJoinablePreviewData(DataSet dataSet, TransformationCheckViewModel model, CancellationToken cToken = default)
    {
        var dataSourceHandler = _dataSetsService.GetDataSourceHandler(dataSet, true);

        // Формирование трансформаций
        var transformations = new List<DataSetTransformationViewModel>();
        // Transformations sent in the request win. When there are none, because the model or list
        // is null or the list is empty, the saved transformations are loaded ordered by SortOrder.
        if (model?.Transformations?.Count > 0)
        {
            transformations = model.Transformations;
        }
        else
        {
            var modelTransformations = await _db.DataSetTransformations.Where(t => t.DataSetId == dataSet.Id)
                .OrderBy(t => t.SortOrder).ToListAsync(cToken);
            foreach (var modelTransformation in modelTransformations)
            {
                // TransformType is stored as text and parsed by member name, so a stored value
                // that matches no DataSetTransformationType member makes Enum.Parse throw.
                var transformation = new DataSetTransformationViewModel
                {
                    SortOrder = modelTransformation.SortOrder,
                    TransformationType = Enum.Parse<DataSetTransformationType>(modelTransformation.TransformType),
                    TransformationParams = modelTransformation.TransformationTyped
                };
                transformations.Add(transformation);
            }
        }

        // This scope covers query construction only. Each branch completes it after building the
        // final query and before opening the execution scope.
        var mScopeQueryConstruction = _traceEventsLogger.DeriveTraceEventsLogScope("Construct get joinable preview data query");
        
        // Проверка наличия объединений или присоединений с DWH факта
        if (dataSourceHandler.DataSourceCategory == Category.DB)
        {
            // The SQL comes from the request, or else from the data set parameter named
            // "QueryString".
            var baseQueryString = string.IsNullOrEmpty(model.QueryString)
                ? (await _db.DataSetParameters.FirstOrDefaultAsync(f => f.DataSetId == dataSet.Id && f.Name == "QueryString"))?.Value
                : model.QueryString;
            // Without a base query there is nothing to preview, so an empty QueryData is returned.
            if (baseQueryString == null) return new QueryData();
            var queryBuilder = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);

            // Получение полей
            var queryData = (await _dataSetsService.GetQueryResultAsync(dataSet, queryBuilder, 1, false, true, cToken)).QueryData;
            // A one-row run of the untransformed query supplies the column list. That list is both
            // the input for building transformations and the FieldData returned at the end.
            var fields = queryData.FieldData.Select(s => new DataSetFieldViewModel
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType
            }).ToList();

            // проверка присоединений, объединений фактов
            var dwh = _dataSetsService.GetDefaultDataWarehouseHandler();
            // This is a lazy query, so it is enumerated again by each of the two statements that
            // follow.
            var joinUnionTransformations = transformations.Where(w => w.TransformationType is DataSetTransformationType.Union or DataSetTransformationType.Join);
            // Maps each target data set id to the SortOrder of its first join or union, grouping
            // so that repeated targets do not collide as dictionary keys. For example, a Join to 7
            // at sort 2 and a Union to 7 at sort 5 give {7: 2}.
            var joinUnionTransformationsOrder = joinUnionTransformations
                .GroupBy(g => g.TransformationParams.TargetDataSetId)
                .Select(s => s.First())
                .ToDictionary(k => k.TransformationParams.TargetDataSetId, v => v.SortOrder);
            // Each join or union must carry a TargetDataSetId. A null one makes .Value throw.
            var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId!.Value).ToArray();
            // Only targets with IsDirect false count toward the split. Ids with no matching row
            // are simply absent.
            var joinUnionDataSets = await _db.DataSets.Where(w => joinUnionDataSetIds.Contains(w.Id) && w.IsDirect == false).ToArrayAsync(cToken);
            // Picks the qualifying target with the lowest SortOrder, or null when there is none.
            // For example, targets 7 at sort 2 and 9 at sort 1 give data set 9.
            var firstDwhJoinUnionDataSet = joinUnionDataSets.MinBy(o => joinUnionTransformationsOrder[o.Id]);

            var queryBuilderFinal = new QueryBuilder(dataSourceHandler as IDatabaseSource, baseQueryString);
            
            // Если обнаружено присоединение, то подготовим две выборки: фильтрация в DWH и обработка над отфильтрованными данными из DWH
            QueryResult resultPreview = null;
            var datasource = dataSet.DataSource;
            if (firstDwhJoinUnionDataSet != null)
            {
                // The split point is the position in the list of the first join or union aimed at
                // that target. For example, index 3 puts items 0–2 in fa1 and items 3 onward,
                // including the join, in fa2.
                var joinUnionTransformation = transformations.First(f => f.TransformationType is DataSetTransformationType.Union or DataSetTransformationType.Join && f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);
                var joinUnionIndex = transformations.IndexOf(joinUnionTransformation);
                var fa1 = transformations.Take(joinUnionIndex).ToList();
                // Transformations before the split are turned into a query against the original
                // source.
                var queryBuilderDwh = await dataSourceHandler.ConstructQueryByTransformations(queryBuilderFinal, datasource, fields, fa1, null, true, cToken);
                // The result of that query is loaded into a warehouse temp table, which the next
                // line reads.
                await dwh.LoadDatabaseDataIntoTempTable(dataSet, queryBuilderDwh, true, cToken);
                // The temp table is addressed by data source id. The null argument means no data
                // set id is passed here.
                var finalQueryBuilder1 = await dwh.GetTempTableQuery(datasource.Id, null, true, true, cToken);
                var fa2 = transformations.Skip(joinUnionIndex).ToList();
                // The warehouse connection string is passed as the pre-query argument when
                // building the remaining transformations.
                var preQuery = dwh.GetDataWarehouseConnectionString();
                var queryBuilderPreview = await dwh.ConstructQueryByTransformations(finalQueryBuilder1, datasource, fields, fa2, preQuery, true, cToken);

                mScopeQueryConstruction.Log($"Result query: {queryBuilderPreview}");
                mScopeQueryConstruction.Complete();

                using var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query");
                mScopeExecute.Log("Limit: 100 rows");
                // The split case runs entirely in the warehouse, limited to 100 rows.
                resultPreview = await dwh.GetDataWarehouseQueryResult(queryBuilderPreview, 100, true, cToken);
            }
            else
            {
                // With no qualifying join or union, the whole transformation chain is built on the
                // source and run through the service.
                var queryBuilderPreview = await dataSourceHandler.ConstructQueryByTransformations(queryBuilderFinal, datasource, fields, transformations, null, true, cToken);

                mScopeQueryConstruction.Log($"Result query: {queryBuilderPreview}");
                mScopeQueryConstruction.Complete();
                
                using var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query");
                resultPreview = await _dataSetsService.GetQueryResultAsync(dataSet, queryBuilderPreview, 100, true, true, cToken);
            }
            // Both database branches end here, so the returned rows always carry the
            // pre-transformation column list.
            var data = resultPreview.QueryData;
            data.FieldData = fields.Select(s => new QueryFieldData
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType
            }).ToList();
            
            return data;
        } 
        else
        {
            // Here the warehouse object itself is used, not its handler. Temp table queries,
            // connection string and query execution all go through it.
            var dwh = _dataSetsService.GetDefaultDataWarehouse();
            _dataSetsService.GetDefaultDataWarehouseHandler();
            
            var queryStringBuilder = default(QueryBuilder);
            try
            {
                // Folder sources pass the data set id to the temp table query. Every other
                // non-database category passes null.
                queryStringBuilder = dataSourceHandler.DataSourceCategory == Category.Folder ?
                    await dwh.GetTempTableQuery(dataSet.DataSource.Id, dataSet.Id, true, false, cToken) :
                    await dwh.GetTempTableQuery(dataSet.DataSource.Id, null, true, false, cToken);
                var baseQueryString = dwh.GetDataWarehouseConnectionString();
                // One row is read only to derive the column list through the ETL representation.
                var queryData = (await dwh.GetDataWarehouseQueryResult(queryStringBuilder, 1, true, cToken)).QueryData;
                var etlResult = await EtlApiController.GetEtlQueryResultRepresentation(queryData, null);
                var fields = etlResult.Fields.ToList();
                var queryBuilder = await dwh.ConstructQueryByTransformations(queryStringBuilder, dataSet.DataSource, fields, transformations, baseQueryString, true);

                mScopeQueryConstruction.Log($"Result query: {queryBuilder}");
                mScopeQueryConstruction.Complete();

                using var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query");
                // The preview of non-database sources is capped at 20 rows.
                var data = (await _dataSetsService.GetQueryResultAsync(dataSet, queryBuilder, 20, false, false)).QueryData;
                data.FieldData = fields.Select(s => new QueryFieldData
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();
                return data;
            }
            catch
            {
                // On any exception the same steps run once more. This time the cancellation token
                // is passed to the final query. An exception from this second attempt reaches the
                // caller.
                queryStringBuilder = dataSourceHandler.DataSourceCategory == Category.Folder ?
                    await dwh.GetTempTableQuery(dataSet.DataSource.Id, dataSet.Id, true, false, cToken) :
                    await dwh.GetTempTableQuery(dataSet.DataSource.Id, null, true, false, cToken);
                var baseQueryString = dwh.GetDataWarehouseConnectionString();
                var etlResult = await EtlApiController.GetEtlQueryResultRepresentation((await dwh.GetDataWarehouseQueryResult(queryStringBuilder, 1, true, cToken)).QueryData, null);
                var fields = etlResult.Fields.ToList();
                var queryBuilder = await dwh.ConstructQueryByTransformations(queryStringBuilder, dataSet.DataSource, fields, transformations, baseQueryString, true);

                mScopeQueryConstruction.Log($"Result query: {queryBuilder}");
                mScopeQueryConstruction.Complete();

                using var mScopeExecute = _traceEventsLogger.DeriveTraceEventsLogScope("Execute get joinable preview data query");
                var data = (await _dataSetsService.GetQueryResultAsync(dataSet, queryBuilder, 20, false, false, cToken)).QueryData;
                data.FieldData = fields.Select(s => new QueryFieldData
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();
                return data;
            }
        }
    }
    #endregion

    #region Calendar
    /// <summary>
    /// Создает новый календарь
    /// </summary>
    [HttpPost("dataset/calendar")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(SuccessResponse))]
    [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(ErrorResponse))]
    [ProducesResponseType(StatusCodes.Status403Forbidden, Type = typeof(ErrorResponse))]
    [ProducesResponseType(StatusCodes.Status404NotFound, Type = typeof(ErrorResponse))]
    [TraceEventsCollecting]
    public async Task<IActionResult> CreateCalendarAsync([FromBody] CalendarViewModel calendarInput)
    {
        try
        {
            // The service receives the current user principal, and its Status decides the
            // response.
            var response = await _dataSetsService.CreateCalendarAsync(calendarInput, User);
            // Success gives 200 with the created result, Error gives 400 with the exception
            // message, Unauthorized gives 403, and DataIsLoading gives 409. Any other status gives
            // 404.
            return response.Status switch
            {
                StatusOperation.Success => this.Ok(
                    new SuccessResponse(_localizer["DataSetWasCreatedSuccessfully"], response.Result)),
                StatusOperation.Error => this.BadRequest(
                    new ErrorResponse(response.Exception.Message)),
                StatusOperation.Unauthorized => new JsonResult(
                    new ErrorResponse(_localizerShared["AccessDenied"]))
                    {
                        StatusCode = StatusCodes.Status403Forbidden
                    },
                StatusOperation.DataIsLoading => new JsonResult(
                    new ErrorResponse(_localizerShared["DataIsLoading"]))
                    {
                        StatusCode = StatusCodes.Status409Conflict
                    },
                _ => new JsonResult(
                    new ErrorResponse(_localizer["NotFound"]))
                    {
                        StatusCode = StatusCodes.Status404NotFound
                    }
            };
        } 
        catch (TokenMissingException tokenMissingException) when (tokenMissingException.Action == ActionReceiveToken.Redirect)
        {
            // Reached only when the service reports a missing token with the Redirect action. A
            // TokenMissingException with any other action is not caught here and propagates.
            _logger.LogTrace("Redirect to get TGS for external service.");
            // RedirectPreserveMethod keeps the POST method and body. The callback link points back
            // to this endpoint, and memoryKey carries the key from the exception so the request
            // can resume after the token is created.
            return this.RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/calendar&memoryKey={tokenMissingException.MemoryKey}");
        }
    }
    #endregion
}
