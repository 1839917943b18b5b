/*
 * Serves read-only dataset endpoints: a tree of datasets under one data source with their load
 * state, the log of one transfer job, the datasets that can be joined with a given dataset, and a
 * row preview for a join or union. Each public action loads its entity from _db and answers "not
 * found" when it is missing. It then checks read rights through _resourceService and shapes the
 * result into view models. The joinable list is filtered twice: first by a database query chosen
 * from the target's direct flag and its source's category and access type, then in memory by
 * inspecting the join and union transformations of each candidate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using NLog;
using Npgsql;
using ZALDETEC.Clickhouse;
using ZaldeTec.ApiControllers.RequestModels;
using ZaldeTec.Configuration.DataService;
using ZaldeTec.Configuration.SettingsGroup;
using ZaldeTec.Configuration.User;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.HangfireJobs.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.MemoryCache.Tokens;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.CommonModels;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Procedures;
using ZaldeTec.Providers.ConnectionStringProvider;
using ZaldeTec.Providers.ConnectionStringProvider.Abs;
using ZaldeTec.Providers.PathToProjectProviders;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.Services.HangfireManager;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Services.UserServices.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.ApiControllers
{
    public sealed partial class DataSetsApiController : ControllerBase
    {
        /// <summary>
        /// Because || short-circuits, a dataset of type Direct counts as readable without any call
        /// to the resource service. Only other types are checked for Read rights, with the id
        /// passed as a string.
        /// </summary>
        private async Task<bool> IsDataSetAccessibleAsync(int targetDataSetId, DataSetType targetDataSetType, string userId, CancellationToken cToken)
        {
            var isAccessible = targetDataSetType == DataSetType.Direct ||
                               await _resourceService.IsResourceAccessible(userId, ResourceType.DataSet, targetDataSetId.ToString(),
                                   ZaldeTecOperations.Read, cToken);

            return isAccessible;
        }

        /// <summary>
        /// Получение списка наборов данных для пользователя для построения дерева.
        /// </summary>
        /// <response code="200">Ok</response>
        /// <response code="403">Доступ запрещен по недостаточным правам</response>
        /// <response code="404">Датасорс не найден</response>
        [HttpGet("datasets-tree")]
        [ProducesResponseType(typeof(DatasetsTreeResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public async Task<IActionResult> GetDataSetsTreeAsync(int datasource_id)
        {

            // Read without tracking, so assigning DataSets on this instance later only shapes the
            // response and is never saved.
            var targetDataSource = await _db.DataSources.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == datasource_id);
            if(targetDataSource == null)
            {
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString()));
            }

            // A one-element list is built so the builder, which takes any number of sources, can
            // be reused for a single source.
            var sources = new List<DataSource>();

            // The access filter may hand back a different query, so the result is ordered by name
            // again before it is materialized.
            IQueryable<DataSet> dataSetsQuery = _db.DataSets.Where(x => x.DataSourceId == targetDataSource.Id)
                .OrderBy(dset => dset.Name);

            dataSetsQuery = await _resourceService.GetAccessibleResources(User, ResourceType.DataSet, dataSetsQuery, ZaldeTecOperations.Read);
            
            var dataSets =  await dataSetsQuery.AsNoTracking()
                .OrderBy(dset => dset.Name).ToListAsync();
            
            targetDataSource.DataSets = dataSets;
            sources.Add(targetDataSource);

            var allDataSetsIds = sources.SelectMany(dataSource => dataSource.DataSets.Select(ds => ds.Id)).ToList();

            // Runs synchronously against the database. A dataset counts as loaded when at least
            // one of its transfer jobs has status Finished; the hash set collapses repeated ids.
            // An empty id list simply yields an empty set.
            var loadedDataSetsIds = _db.DataTransferJobInfos
                .Where(d => allDataSetsIds.Contains(d.DataSetId)
                            && d.Status == DataTransferJobStatus.Finished)         
                .Select(i => i.DataSetId)
                .ToHashSet();

            var response = BuildDatasetsTreeResponse(sources, loadedDataSetsIds);

            return Ok(response);
        }

        /// <summary>
        /// Datasets of type Direct are left out of the tree entirely. For the rest, IsLoaded is
        /// true when the IsDirect flag is set or the id is in the loaded set. For example, dataset
        /// 7 with a finished job gives true, while dataset 8 with no finished job and IsDirect
        /// false gives false.
        /// </summary>
        private static DatasetsTreeResponse BuildDatasetsTreeResponse(List<DataSource> sources,
            HashSet<int> loadedDataSetsIds)
        {
            return new DatasetsTreeResponse()
            {
                DataSources = sources.Select(source => new DataSourceTree
                {
                    Id = source.Id,
                    Name = source.Name,
                    Description = source.Description,
                    DataSourceType = source.DataSourceType.ToString(),
                    Category = source.Category.ToString(),
                    DataSets = source.DataSets
                        .Where(s => s.Type != DataSetType.Direct)
                        .Select(set => new DataSetTree
                        {
                            Id = set.Id,
                            Name = set.Name,
                            Description = set.Description,
                            IsLoaded = set.IsDirect || loadedDataSetsIds.Contains(set.Id),
                            IsDirect = set.IsDirect
                        })
                        .ToList()
                })
                .ToList()
            };
        }

        ///<summary>
        ///Получение лога операций импорта-экспорта датасета
        ///</summary>
        ///<remarks>
        ///Возвращает лог операций импорта-экспорта выбранного датасета
        ///</remarks>
        ///<response code="200">Взвращает лог операций импорта-экспорта датасета</response>
        ///<response code="404"></response>
        [HttpGet("dataset/transfers/{id}")]
        public async Task<IActionResult> GetDataTransferLog([FromRoute] int id)
        {
            // The route id is the transfer job id, not a dataset id. Access is then checked
            // against the dataset that the job belongs to.
            var dataTransferJobInfo = await _db.DataTransferJobInfos.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id);
            if(dataTransferJobInfo == null)
                return NotFound();

            var isDataSetAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.DataSet, dataTransferJobInfo.DataSetId.ToString(), ZaldeTecOperations.Read);
            if(!isDataSetAccessible)
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
            }
            
            // Any one log row linked to the job is enough to learn its TransferId. If no row
            // exists, the action returns 200 with an empty list rather than 404.
            var jobInfo = await _db.DataTransferLogs.AsNoTracking()
                .FirstOrDefaultAsync(f => f.DataTransferJobInfo.Id == id);
            //if we don't somehow find data to map and thus get null. this means that no match was found
            if (jobInfo == null)
                return Ok(Enumerable.Empty<DataTransferLogViewModel>());

            // Collects every log entry of the same transfer, which may include rows not linked
            // directly to this job.
            var dataTransferLogs = await _db.DataTransferLogs.AsNoTracking()
                .Where(w => w.TransferId == jobInfo.TransferId).ToListAsync();

            var dataTransferLogsVMs = _mapper.Map<List<DataTransferLogViewModel>>(dataTransferLogs);
            
            // Check if user still exists
            var isUserExist = (await _usersService.GetUserByIdAsync(dataTransferJobInfo.UserId)) != null;
            // If the job's user no longer exists, the stored name is kept and marked with a "
            // (Deleted)" suffix.
            var userName = isUserExist ? dataTransferJobInfo.UserName : $"{dataTransferJobInfo.UserName} (Deleted)";
            
            dataTransferLogsVMs.ForEach(
                vm =>
                {
                    // Only entries whose User value parses as a Guid are rewritten, and every such
                    // entry gets the job owner's name whatever Guid it held. All other entries
                    // keep their stored text.
                    if (!Guid.TryParse(vm.User, out _))
                        return;
                    vm.User = userName;
                }
            );

            // Newest entries first.
            return Ok(dataTransferLogsVMs.OrderByDescending(s => s.TimeStamp));
        }

        /// <summary>
        ///Получение списка набора данных, которые можно присоединить
        /// </summary>
        /// <response code="200"> Возвращает список набора данных, которые можно присоединить</response>
        /// <response code="404">NotFound</response>
        /// <response code="403">Доступ запрещен по недостаточным правам</response>
        [HttpGet("datasets/joinable/{dataSetId}")]
        [ProducesResponseType(typeof(IEnumerable<JoinableDataSets>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> GetJoinableDataSet([FromRoute] int dataSetId, CancellationToken cToken)
        {
            // The data source is included because its Category and AccessDataType select the
            // filter below.
            var dataSet = await _db.DataSets
                .Include(i => i.DataSource)//приходит текущий датасет с датасорсом
                .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);
            if (dataSet == null)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["DataSetIsNotFound"].ToString());
            }
            
            var accessible = await _resourceService.IsResourceAccessible(User, ResourceType.DataSet, dataSetId.ToString(), ZaldeTecOperations.Read, false, cToken);
            if (!accessible)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }
            
            // The target itself is excluded. Fields are included because they are copied into the
            // result.
            IQueryable<DataSet> dataSets = _db.DataSets.Where(w => w.Id != dataSet.Id)
                .Include(i => i.Fields);

            // First arm: a direct target whose source is not DWH allows only other direct datasets
            // of the same source. Second arm: a direct DWH target with ReadAndWrite allows any
            // dataset from a DWH source. Third arm: a direct DWH target with Read allows DWH
            // datasets or non-direct datasets with a finished transfer. Every other case allows
            // datasets from DWH sources with Read access, or non-direct datasets with a finished
            // transfer; there && binds tighter than ||. For example, IsDirect true, DWH, Read
            // takes the third arm.
            dataSets = (dataSet.IsDirect, dataSet.DataSource.Category, dataSet.DataSource.AccessDataType) switch
            {
                (true, var category, _) when category != Category.DWH => dataSets.Where(
                    w => w.DataSourceId == dataSet.DataSourceId && w.IsDirect),
                (true, Category.DWH, AccessDataType.ReadAndWrite) => dataSets.Where(
                    w => w.DataSource.Category == Category.DWH),
                (true, Category.DWH, AccessDataType.Read) => dataSets.Where(
                    dset => dset.DataSource.Category == Category.DWH ||
                            (!dset.IsDirect && dset.DataTransferJobInfos.Any(a =>
                                a.Status == DataTransferJobStatus.Finished))),
                _ => dataSets.Where(dset => dset.DataSource.Category == Category.DWH &&
                                            dset.DataSource.AccessDataType == AccessDataType.Read ||
                                            (!dset.IsDirect && dset.DataTransferJobInfos.Any(a =>
                                                a.Status == DataTransferJobStatus.Finished)))
            };

            // Transformations are loaded so the in-memory pass below can inspect joins and unions
            // without further queries.
            dataSets = dataSets.Include(i => i.DataSetTransformations);//приходят все наборы, которые такого же или
            // другого источника и в них есть датасеты джоинов и юнионов


            //получили датасеты, которые можно джоинить
            //нужно исключить их них датасеты, которые уже явл. объединенными


            var listDataSetForFilters = await dataSets.ToListAsync(cToken);

            // The loop walks a copy because the original list is modified inside it; removing from
            // a list while enumerating it throws InvalidOperationException.
            foreach (var dtSet in listDataSetForFilters.ToList()) //приходят все наборы,....
            {
                var listTransform = dtSet.DataSetTransformations.Where(
                    w => w.TransformType == DataSetTransformationType.join.ToString() ||
                         w.TransformType == DataSetTransformationType.union.ToString());

                //бежим по всем трансформациям, если это джоин или юнион
                foreach (var transf in listTransform)
                {
                    var transform = transf.TransformationTyped;

                    //если трансформацию не удалось прочитать или в ней нашли таргетДатасет совпадающий с датасет ид,
                    //тогда убираем этот датасет из возможных для присоединения
                    if (transform is null || transform.TargetDataSetId == dataSetId)
                    {
                        // The break stops scanning this dataset's transformations once it is
                        // removed, so it is never removed twice.
                        listDataSetForFilters.Remove(dtSet);
                        break;
                    }
                }
            }

            // Rights are checked on the already narrowed in-memory list rather than on the
            // database query.
            var accessibleDataSets = await _resourceService.GetAccessibleResourcesAsync(User, ResourceType.DataSet, listDataSetForFilters, ZaldeTecOperations.Read, cToken);
            // The projection is lazy and runs when the response is serialized. Results are ordered
            // newest first by CreateDate.
            var result = accessibleDataSets.OrderByDescending(o => o.CreateDate)
            .Select(dataSetSelect => new JoinableDataSets
            {
                Id = dataSetSelect.Id,
                Name = dataSetSelect.Name,
                Fields = dataSetSelect.Fields.Select(field => new Fields
                {
                    Id = field.Id,
                    ColumnAlias = field.ColumnAlias,
                    ColumnName = field.ColumnName
                })
            });

            return Ok(result);
        }

        /// <summary>
        /// Получить список наборов данных для объединения
        /// </summary>
        /// <param name="dataSetId"></param>
        /// <param name="model">Модель данных для проверки трансформации</param>
        /// <response code="200">Взвращает список наборов данных, которые можно присоединить</response>
        /// <response code="404">NotFound</response>
        /// <response code="403">Доступ запрещен по недостаточным правам</response>
        [HttpPost("datasets/joinable/{dataSetId:int}/preview")]
        [ProducesResponseType(typeof(JoinablePreviewDataSet), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetJoinablePreview([FromRoute] int dataSetId,
            [FromBody] TransformationCheckViewModel model, CancellationToken cToken = default)
        {
            // Fields, parameters and the source's parameters are loaded eagerly because the whole
            // entity is handed to the preview helper.
            var dataSet = await _db.DataSets
                .Include(i => i.Fields)
                .Include(i => i.Parameters)
                .Include(i => i.DataSource)
                .ThenInclude(d => d.Parameters)
                .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);
            if (dataSet == null)
            {
                return NotFound(new ErrorResponse(_localizerShared["DataSetIsNotFound"].ToString()));
            }
            
            var hasAccess = await _resourceService.IsResourceAccessible(User, ResourceType.DataSet, dataSetId.ToString(), ZaldeTecOperations.Read);
            if (!hasAccess)
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
            }

            // Every failure path in the try returns early, so execution continues only after the
            // helper has assigned dsData.
            QueryData dsData = null; 
            try 
            {  
                //получаем данные выбраного dataSet
                dsData = await GetJoinablePreviewData(dataSet, model, cToken);
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // When a token for an external resource is missing and redirect is requested, the
                // client is sent to the token endpoint with a 307 redirect that preserves method
                // and body. The callback points back to this route with the memory key, so the
                // same POST can be repeated afterwards. A TokenMissingException with any other
                // Action falls through to the general handler.
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/datasets/joinable/{dataSetId}/preview&memoryKey={ex.MemoryKey}");
            }
            catch (Exception e)
            {
                // Any other failure becomes a 400 response naming the dataset, with its id and the
                // exception message in Params. The exception is also stored on the trace events
                // logger.
                _logger.LogError(e, "Error occurred while getting preview dataset {DataSetId} data for join/union", dataSetId);
                _traceEventsLogger.Exception = e;
                return BadRequest(new ErrorResponse(string.Format(_localizer["DatasetContainsError"].Value, dataSet.Name)) 
                {
                    Params = new Dictionary<string, string>
                    {
                        { "DatasetId", dataSet.Id.ToString() },
                        { "ErrorDescr", e.Message }
                    }
                });
            }

            // Each row's values are matched to FieldData by position and keyed by ColumnName. For
            // example, fields [id, name] and values [1, "a"] give {"id": 1, "name": "a"}.
            // Dictionary.Add throws if two fields share a ColumnName.
            var preDataSet = new List<Dictionary<string, object>>();
            foreach (var values in dsData.QueryResult.Values)
            {
                var row = new Dictionary<string, object>();

                for (var i = 0; i < dsData.FieldData.Count; i++)
                {
                    row.Add(dsData.FieldData[i].ColumnName, values[i]);
                }

                preDataSet.Add(row);
            }


            // The Fields projection is lazy and is evaluated when the response is serialized.
            var prevDataSet = new JoinablePreviewDataSet
            {
                Data = new Data
                {
                    Fields = dsData.FieldData.Select(s => new PreviewFields
                    {
                        DataType = s.DataType,
                        Column = s.ColumnName,
                        Alias = s.ColumnAlias,
                        FieldType = s.FieldType
                    }),
                    Result = preDataSet
                }
            };


            return Ok(prevDataSet);
        }
    }
}
