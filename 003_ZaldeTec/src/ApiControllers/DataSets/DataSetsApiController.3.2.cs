/*
 * Maps errors raised while building analytics to HTTP error responses, applies dataset access
 * restrictions, and serves three read endpoints: the dataset tree of one data source, the log of
 * an ETL transfer, and the datasets a chosen dataset can be joined with. Each endpoint loads
 * entities with EF Core without tracking where shown, checks read access through ResourceService,
 * and projects the result into response models. Load state of non-direct datasets comes from
 * DataTransferJobInfos rows whose status is Finished, in both the tree and the joinable list.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Configs;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extentions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Utils;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Exceptions.Handlers;
using ZaldeTec.Formulas.Evaluations;
using ZaldeTec.Formulas.GardeBex;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.PixSQL;
using ZaldeTec.Formulas.PixSQL.Exceptions;
using ZaldeTec.Formulas.PixSQL.Sql.Generators;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Jobs;
using ZaldeTec.Middlewares;
using ZaldeTec.Middlewares.ErrorMiddleware;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.CachingServices;
using ZaldeTec.Services.DataService;
using ZaldeTec.Services.TransformService;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Analytic;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using Microsoft.Extensions.Logging;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels;
using ZaldeTec.Swagger.Attributes.Operations;
using Microsoft.AspNetCore.Http.Extensions;
using ZaldeTec.Formulas.PixSQL.Dialects;
using ZaldeTec.Core.Models.GardeBex;
using ZaldeTec.Core.Http;

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// Опраделить, почему была вызвана исключительная ситуация при создании/обновлении аналитики и вернуть ошибку.
        /// </summary>
        private IActionResult HandleValidateAndPrepareInputDataException(Exception exception)
        {
            // The first matching case wins. TokenMissingException only matches when its Action is
            // Redirect; with any other action it falls through to the default branch and returns
            // its plain message.
            switch (exception)
            {
                case TokenMissingException { Action: ActionReceiveToken.Redirect } err:
                    lyt.LogTrace("Redirect to get TGS for external service.");
                    // RedirectPreserveMethod keeps the request's HTTP method and body. The memory
                    // key in the query string lets the token endpoint call back to the data-load
                    // route with the saved request.
                    return RedirectPreserveMethod(
                        $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dashboard-item-data-load&memoryKey={err.MemoryKey}");
                case FormulaSyntaxException formulaErr:
                    {
                        // When the failing formula is known, its text prefixes the message, e.g. a
                        // formula "Sum([a]" with message "unexpected end" yields "Sum([a] =
                        // unexpected end".
                        if (formulaErr.SourceFormula != null)
                        {
                            return ResponseHelper.ErrorResponse(formulaErr.SourceFormula + " = " + formulaErr.Message);
                        }
                        return ResponseHelper.ErrorResponse(formulaErr.Message);
                    }
                case FieldNotFoundException err:
                    // Example: field "Price" missing inside formula "Margin" gives: Field Price
                    // not found in formula "Margin"; with no formula title only the first form is
                    // used.
                    return ResponseHelper.ErrorResponse(string.IsNullOrEmpty(err.FormulaTitle) ? $"Field {err.NotFoundField} not found" : $"Field {err.NotFoundField} not found in formula \"{err.FormulaTitle}\"");
                case FormulaNotFoundException err:
                    // This and the 422 case below set an explicit status code; the other branches
                    // leave the status to ResponseHelper.
                    return ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", err.FormulaName].ToString(), 404);
                case FormulaCycleReferenceDetectException err:
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared[
                            "FormulaHaveCycleReference",
                            err.Formula, err.CycledFormula].ToString());
                case FormulaDifferentModeException:
                    return ResponseHelper.ErrorResponse(Localizer["FormulaDifferentMode"].ToString());
                case SpecifiedFieldsCouldNotBeConnected:
                    return ResponseHelper.ErrorResponse(LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString(), 422);
                case FormulaParsingReferenceNotFoundException err:
                    return ResponseHelper.ErrorResponse(err.ToString());
                case InvalidTypeGardeBexException err:
                    // The localized template is filled by string.Format with the parser's start
                    // position as its first argument.
                    return ResponseHelper.ErrorResponse(string.Format(Localizer["InvalidTypeGardeBex"].ToString(), err.StartPosition));
                default:
                    return ResponseHelper.ErrorResponse(exception.Message);
            }
        }

        /// <summary>
        /// NonAction keeps the method public for other callers while stopping MVC from routing it
        /// as an endpoint.
        /// </summary>
        [NonAction]
        public async Task<IOperationResult<List<string>>> ApplyRestrictionsAsync(List<DataSetFieldDTO> fields, DashboardItemInputViewModelOld dashboardItem, Models.Application app, string userId, CancellationToken cToken = default)
        {
            // Datasets readable by the current User; the predicate passed below tests a dataset id
            // for membership in this set.
            var accessDatasets = await ResourceService.GetAccessibleResources<DataSet>(User, ResourceType.DataSet, Db.DataSets.AsNoTracking(), ZaldeTecOperations.Read);

            return await HandleRestrictions.ProcessRestrictionsAsync(fields, dashboardItem, app, userId, lyt,
                (id) => accessDatasets.Any(ads => ads.Id == id),
                cToken);
        }

        /// <summary>
        /// Sets of type Table pass without a check; any other type needs read access for the given
        /// user id.
        /// </summary>
        private async Task<bool> IsDataSetAccessibleAsync(int targetDataSetId, EtlTableType targetEtlTableType, string userId, CancellationToken cToken)
        {
            return targetEtlTableType == EtlTableType.Table
                   || await ResourceService.IsResourceAccessible(userId, ResourceType.DataSet, targetDataSetId.ToString(), ZaldeTecOperations.Read, cToken);
        }

        /// <summary>
        /// Возвращает дерево источников и наборов данных пользователя.
        /// </summary>
        [HttpGet("datasets-tree")]
        [ProducesResponseType(typeof(DatasetsTreeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status403Forbidden)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSetsTreeAsync(int datasource_id)
        {
            // Only the data source's existence is checked here; access filtering is applied to its
            // datasets afterwards.
            var targetDataSource = await Db
                .DataSources
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == datasource_id);

            if (targetDataSource is null)
            {
                // A missing source returns 404 with a localized ErrorResponse body instead of an
                // empty NotFound.
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(
                    new ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString()));
            }

            // The list holds a single source, but BuildDatasetsTreeResponse accepts many.
            var sources = new List<DataSource>();

            IQueryable<DataSet> resourceSets = Db.DataSets.Where(x => x.DataSourceId == targetDataSource.Id)
                .OrderBy(dset => dset.Name);

            // The access filter replaces the query, so ordering is applied again below on the
            // filtered result.
            resourceSets = await ResourceService.GetAccessibleResources<DataSet>(User, ResourceType.DataSet,
                       resourceSets, ZaldeTecOperations.Read);

            var fiteredDataSets = await resourceSets
                .OrderBy(dset => dset.Name)
                .AsNoTracking()
                .ToListAsync();

            // The filtered list is set on the untracked entity only to feed the tree builder;
            // nothing is saved.
            targetDataSource.DataSets = fiteredDataSets;


            sources.Add(targetDataSource);

            var allDataSetsIds = sources.SelectMany(dataSource => dataSource.DataSets.Select(ds => ds.Id)).ToList();

            // ToHashSet runs this query synchronously. It yields the ids of datasets with at least
            // one finished transfer; several finished jobs for one set collapse into one id.
            var loadedDataSetsIds = Db.DataTransferJobInfos
                .Where(d => allDataSetsIds.Contains(d.EtlTableId) && d.Status == DataTransferJobStatus.Finished)
                .Select(i => i.EtlTableId)
                .ToHashSet();

            var response = BuildDatasetsTreeResponse(sources, loadedDataSetsIds);

            return Ok(response);
        }
        /// <summary>
        /// Sets of type Table are left out of the tree. A direct set is always marked loaded; a
        /// non-direct set with id 7 is loaded only if 7 is in the hash set, i.e. it has a finished
        /// transfer.
        /// </summary>
        private static DatasetsTreeResponse BuildDatasetsTreeResponse(List<DataSource> sources, HashSet<int> loadedDataSetsIds)
            => new()
            {
                DataSources = sources.Select(source => new DataSourceTree
                {
                    Id = source.Id,
                    Name = source.Name,
                    Description = source.Description,
                    DataSourceType = source.DataSourceType.ToString(),
                    Category = source.Category.ToString(),
                    DataSets = source.DataSets
                        .Where(s => s.Type != EtlTableType.Table)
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

        /// <summary>
        /// Возвращает лог трансфера ETL-процесса с последней загрузки.
        /// </summary>
        /// <param name="id">ID процесса.</param>
        [HttpGet("dataset/transfers/{id}")]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataTransferLog([FromRoute] int id)
        {
            // A missing job returns a bare 404 with no body.
            var dataTransferJobInfo = await Db.DataTransferJobInfos.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id);
            if (dataTransferJobInfo == null)
            {
                return NotFound();
            }

            // The job's EtlTableId is checked as a dataset id, so log access follows read access
            // to that dataset.
            if (!await ResourceService.IsResourceAccessible(User, ResourceType.DataSet,
             dataTransferJobInfo.EtlTableId.ToString(), ZaldeTecOperations.Read))
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(
                    new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            // The first log row for the job only supplies its TransferId; all rows sharing that
            // TransferId are loaded next.
            var jobInfo = await Db.DataTransferLogs.AsNoTracking().FirstOrDefaultAsync(f => f.DataTransferJobInfo.Id == id);

            if (jobInfo is null)
            {
                // A job with no log rows yields 200 with an empty array, not 404.
                return Ok(Enumerable.Empty<DataTransferLogViewModel>());
            }

            var data = await Db.DataTransferLogs.AsNoTracking().Where(w => w.TransferId == jobInfo.TransferId).ToListAsync();

            var dataTransferLogsVMs = Mapper.Map<List<DataTransferLogViewModel>>(data);

            // The user is looked up once for the whole log; if the account no longer exists, the
            // name stored on the job is shown with a "(Deleted)" suffix.
            var user = await UsersService.GetUserByIdAsync(dataTransferJobInfo.UserId);
            var userName = user is not null ? user.UserName : dataTransferJobInfo.UserName + " (Deleted)";
            dataTransferLogsVMs.ForEach(vm =>
            {
                // Only entries whose User value parses as a GUID get the resolved name; any other
                // text is kept as it is.
                if (!Guid.TryParse(vm.User, out _)) return;

                vm.User = userName;
            });

            // Entries are returned newest first.
            return Ok(dataTransferLogsVMs.OrderByDescending(s => s.TimeStamp));
        }

        /// <summary>
        /// Возвращает список наборов данных, с которыми можно выполнить join.
        /// </summary>
        /// <param name="dataSetId">ID выбранного набора данных.</param>
        /// <param name="cToken">Маркер токена.</param>
        [HttpGet("datasets/joinable/{dataSetId}")]
        [ProducesResponseType(typeof(IEnumerable<JoinableDataSets>), StatusCodes.Status200OK)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status404NotFound)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetJoinableDataSet([FromRoute] int dataSetId, CancellationToken cToken)
        {
            // DataSource is included because its Category and AccessDataType drive the filter
            // below.
            var dataSet = await Db.DataSets.Include(i => i.DataSource)
                .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);
            if (dataSet is null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), 404);
            }

            if (!await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, dataSetId.ToString(), ZaldeTecOperations.Read, false, cToken))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // The selected dataset is excluded from its own candidates, and Fields are loaded for
            // the response.
            IQueryable<DataSet> dataSets = Db.DataSets.Where(w => w.Id != dataSet.Id).Include(i => i.Fields);
            // Cases, with && binding tighter than ||: direct set on a non-file source gets only
            // direct sets of the same source; direct file set with ReadAndWrite gets every
            // file-source set; direct file set with Read gets any file-source set or a non-direct
            // set with a finished transfer; any other direct file set, and every non-direct set,
            // gets read-only file sets or loaded non-direct sets.
            dataSets = dataSet.IsDirect
                ? dataSet.DataSource.Category != DataSourceCategory.File
                    ? dataSets.Where(w => w.DataSourceId == dataSet.DataSourceId && w.IsDirect)
                    :
                    (dataSet.DataSource.Category == DataSourceCategory.File &&
                     dataSet.DataSource.AccessDataType == AccessDataType.ReadAndWrite)
                        ? dataSets.Where(w => w.DataSource.Category == DataSourceCategory.File)
                        :
                        (dataSet.DataSource.Category == DataSourceCategory.File &&
                         dataSet.DataSource.AccessDataType == AccessDataType.Read)
                            ? dataSets.Where(
                                dset => dset.DataSource.Category == DataSourceCategory.File ||
                                (!dset.IsDirect && dset.DataTransferJobInfos.Any(a => a.Status == DataTransferJobStatus.Finished)))
                            : dataSets.Where(
                                dset => dset.DataSource.Category == DataSourceCategory.File && dset.DataSource.AccessDataType == AccessDataType.Read ||
                                (!dset.IsDirect && dset.DataTransferJobInfos.Any(a => a.Status == DataTransferJobStatus.Finished)))
                : dataSets.Where(
                    dset => dset.DataSource.Category == DataSourceCategory.File && dset.DataSource.AccessDataType == AccessDataType.Read ||
                    (!dset.IsDirect && dset.DataTransferJobInfos.Any(a => a.Status == DataTransferJobStatus.Finished)));

            // Transformations are loaded so the loop below can inspect join and union steps.
            dataSets = dataSets.Include(i => i.DataSetTransformations);

            var dataSetsList = await dataSets.ToListAsync(cToken);

            // Enumerates a copy, so removing from dataSetsList inside the loop does not break
            // enumeration.
            foreach (var dataSetSoruce in dataSetsList.ToList())
            {
                // A candidate is dropped when it has a join or union transformation whose typed
                // form is null or whose target is the selected dataset; the first such match
                // removes it and breaks out.
                foreach (var _ in from dataSetTransformation in dataSetSoruce.DataSetTransformations
                                  where dataSetTransformation.TransformType == DataSetTransformationType.@join.ToString()
                                                           || dataSetTransformation.TransformType == DataSetTransformationType.union.ToString()
                                  let transform = dataSetTransformation.TransformationTyped
                                  where transform == null || transform.TargetDataSetId == dataSetId
                                  select 1)
                {
                    dataSetsList.Remove(dataSetSoruce);
                    break;
                }
            }
            // A second access filter runs on the in-memory list, then candidates are ordered by
            // CreateDate newest first and projected to id, name and field aliases.
            var datasets = (await ResourceService.GetAccessibleResourcesAsync<DataSet>(User, ResourceType.DataSet,
            dataSetsList, ZaldeTecOperations.Read, cToken))
            .ToList()
            .OrderByDescending(o => o.CreateDate)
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

            return Ok(datasets);
        }
    }
}
