/*
 * Builds a numeric preview of one data set for an application, with its header given as field ids
 * and its rows taken from a query result. A traced "Business checks" scope loads the application
 * and picks a data source. It then loads the data set and checks read access to both. Outside that
 * scope, fields forbidden for this application are dropped and the last finished transfer time is
 * found. The query is built from the remaining fields and the current user's RLS filters. Query
 * failures are mapped to error responses or to a redirect for obtaining an external token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ClickHouse.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.ApiControllers;

public sealed partial class DataSetsApiController : ControllerBase
{
    #region Summary

    /// <summary>
    /// Модельная таблица датасета.
    /// </summary>
    /// <remarks>
    /// Необходимо передать в параметре пути запроса Id датасета и приложения.
    /// Датасет типа "Таблица" будет возвращен целиком за исключением "Колонок исключенных из выгрузки",
    /// при этом будут учитытываться фильтры RLS (надо передать ключ Ldap которого нужно проверить).
    /// Заголовок и данные будут возвращены в числовом формате.
    /// Если датасет непрямого подключения (не из DWH), то нужно передать id модели (настройки приложения - активная модель).
    /// </remarks>
    /// <response code="200">OK. Запрос успешно выполнен.</response>
    /// <response code="400">Bad Request. Не валидная модель.</response>
    /// <response code="403">Forbidden. Нет доступа к работе с API у приложения. Нет прав на выгрузку таблицы в ClickHouse у датасета.</response>
    /// <response code="404">Not Found. Датасет не найден.</response>
    /// <response code="500">Internal Server Error. Возникшая ошибка на сервере при обработке запроса.</response>
    /// <response code="502">Bad Gateway. В запросе по внешнему адресу произошла ошибка.</response>
    [HttpGet("model-table-preview")]
    [ProducesResponseType(typeof(ModelTablePreviewResultViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    #endregion
    public async Task<IActionResult> ModelTablePreview([FromQuery(Name = "application_id")] int applicationId,
        [FromQuery(Name = "dataset_id")] int datasetId,
        CancellationToken cToken)
    {
        DataSet dataSet;

        // Every early return inside this block still disposes the scope, so the trace scope covers
        // only the checks and never the query work below.
        using (var scopeBC = _traceEventsLogger.DeriveTraceEventsLogScope<TraceEventsLog>(
                   "Business checks"))
        {
            // Data sets are included through the link entity because the source choice below
            // inspects each linked data set's IsDirect flag.
            Application application = await _db.Applications.AsNoTracking()
                .Include(a => a.ApplicationDataSets).ThenInclude(ads => ads.DataSet)
                .FirstOrDefaultAsync(a => a.Id == applicationId, cToken);

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), 404);
            }

            DataSource dwhSource;

            // If even one linked data set is not direct, the shared DWH source is used. Only when
            // all are direct is the source looked up through the application's own data-source
            // links, where the first match wins.
            if (application.ApplicationDataSets.Any(a => !a.DataSet.IsDirect))
                dwhSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
            else
            {
                dwhSource = await _db.DataSources
                    .FirstOrDefaultAsync(ds =>
                        _db.ApplicationDataSources.Any(ads => ads.ApplicationId == application.Id &&
                                                              ads.DataSourceId == ds.Id), cToken);
            }

            // Either branch can yield null, and a missing source stops the request with 404 before
            // any data-set work.
            if (dwhSource == null)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString(), 404);
            }

            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            
            // Parameters, fields, transfer jobs and the data source with its parameters are loaded
            // together because the filtering, reload date and response below read them without
            // further queries.
            dataSet = await _db.DataSets.AsNoTracking()
                .Include(i => i.Parameters)
                .Include(i => i.Fields)
                .Include(i => i.DataTransferJobInfos)
                .Include(i => i.DataSource).ThenInclude(t => t.Parameters)
                .FirstOrDefaultAsync(f => f.Id == datasetId, cToken);

            if (dataSet == null)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["DataSetIsNotFound"].ToString(), 404);
            }

            bool canReadApp =
                await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application,
                    application.Id.ToString(),
                    ZaldeTecOperations.Read, cToken);

            bool canReadDs = await IsDataSetAccessibleAsync(dataSet.Id, dataSet.Type, currentUserId, cToken);

            // Both checks must pass; failing either the application read or the data-set read
            // gives the same 403.
            if (!canReadApp || !canReadDs)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }
        }
            
        // Forbidden fields are removed from the in-memory entity, which is untracked, so the query
        // builder and header mapping below only see allowed fields.
        List<int> forbiddenFieldsIds =
            await _restrictionsService.GetForbiddenFieldsIdsAsync(datasetId, applicationId, cToken);
        
        dataSet.Fields = dataSet.Fields
            .Where(f => !forbiddenFieldsIds.Contains(f.Id))
            .ToList();

        DateTime? lastSuccessReload = null;

        // Among Finished jobs the one with the highest Id is taken, not the latest DateEnd. For
        // example, with jobs Id 3 Finished, Id 5 Failed and Id 4 Finished, Id 4's DateEnd is used.
        // The null-forgiving operator relies on Exists having already found one.
        if (dataSet.DataTransferJobInfos is {Count: > 0})
        {
            if (dataSet.DataTransferJobInfos.Exists(dt => dt.Status == DataTransferJobStatus.Finished))
            {
                var lastSuccessDataTransferJob = dataSet.DataTransferJobInfos
                    .Where(dt => dt.Status == DataTransferJobStatus.Finished)
                    .MaxBy(dt => dt.Id);

                lastSuccessReload = lastSuccessDataTransferJob!.DateEnd;
            }
        }

        // When every field is forbidden or none exist, only the data set's metadata is returned,
        // with no Preview and no query run.
        if (dataSet.Fields.Count == 0)
            return Ok(new ModelTablePreviewResultViewModel
            {
                Dataset = new DataSetPreview
                {
                    Id = dataSet.Id,
                    Name = NamingHelper.GetDataSetDisplayName(dataSet),
                    Description = dataSet.Description,
                    DataSourceName = dataSet.DataSource.Name,
                    LastSuccessReload = lastSuccessReload
                }
            });

        // RLS filters are resolved for the current user, not for a user passed in the request.
        var rlsFilters = await _restrictionsService.GetRlsFiltersForCurrentUserAsync(applicationId, cToken);

        try
        {
            QueryData queryData =
                await _dataSetsService.GetModelTablePreviewQueryDataAsync(dataSet, rlsFilters, cToken);

            var headers = new List<int>(dataSet.Fields.Count);

            // Headers follow the query's field order. A query column matches a data-set field when
            // the field's ColumnAlias equals either the column name or its alias. Columns with no
            // match are skipped, so Headers can be shorter than the row width.
            foreach ((string qFieldName, string qFieldAlias) in queryData.FieldData.Select(f => (
                         f.ColumnName, f.ColumnAlias)))
            {
                var dswhField = dataSet.Fields.Find(f =>
                    string.Equals(f.ColumnAlias, qFieldName)
                    || string.Equals(f.ColumnAlias, qFieldAlias));
                
                if (dswhField != null)
                    headers.Add(dswhField.Id);
            }

            return Ok(new ModelTablePreviewResultViewModel
            {
                Dataset = new DataSetPreview
                {
                    Id = dataSet.Id,
                    Name = NamingHelper.GetDataSetDisplayName(dataSet),
                    Description = dataSet.Description,
                    DataSourceName = dataSet.DataSource.Name,
                    LastSuccessReload = lastSuccessReload
                },
                Preview = new Preview
                {
                    Headers = headers,
                    Data = queryData.QueryResult.Select(s => s.Value).ToList()
                }
            });
        }
        catch (ClickHouseServerException clickHouseEx)
        {
            // ClickHouse error codes are mapped by their labels. A too-large result gives 502 with
            // the server message, and a missing table gives 500 with a localized "not loaded"
            // message. Any other code gives 500.
            return clickHouseEx.ErrorCode switch
            {
                241 /*TOO_LARGE_RESULT*/ => ResponseHelper.ErrorResponse(clickHouseEx.Message, 502),
                60 /*TABLE NOT EXISTS*/ => ResponseHelper.ErrorResponse(
                    _localizerShared["DataSetIsNotLoadedIntoDataWarehouse"], 500),
                _ => ResponseHelper.ErrorResponse(clickHouseEx.Message, 500)
            };
        }
        catch (HttpRequestException httpEx)
        {
            return ResponseHelper.ErrorResponse(httpEx.Message, 500);
        }
        catch (TokenMissingException tokensMissingException)
            when (tokensMissingException.Action == ActionReceiveToken.Redirect)
        {
            // Only missing-token errors whose action is Redirect are caught here; other actions
            // fall through to the general handler.
            _logger.LogTrace("Redirect to get TGS for external service.");

            // %26 keeps the ampersand between dataset_id and application_id inside the
            // callbackLink value. The plain & before memoryKey starts a separate parameter of the
            // token endpoint. RedirectPreserveMethod keeps the GET method.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource" +
                                          $"?callbackLink=/api/v0/model-table-preview?" +
                                          $"dataset_id={datasetId}%26" +
                                          $"application_id={applicationId}&" +
                                          $"memoryKey={tokensMissingException.MemoryKey}");
        }
        catch (Exception ex)
        {
            // The exception is attached to the trace logger before any other failure is reported
            // as 400 with its message.
            _traceEventsLogger.Exception = ex;
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }
}
