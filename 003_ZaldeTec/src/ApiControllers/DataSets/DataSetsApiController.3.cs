/*
 * Prepares and validates a dashboard item's data configs, turns preparation failures into HTTP
 * responses, and serves a tree of one data source's datasets. ValidateAndPrepareInputDataAsync
 * rewrites the incoming view model in place through a fixed sequence of service calls, returning
 * non-fatal warnings and throwing on fatal problems. HandleValidateAndPrepareInputDataException
 * maps known exception types to localized error or redirect results. GetDataSetsTreeAsync loads a
 * data source, attaches the datasets the caller may read, marks which have a finished transfer
 * job, and hands both to BuildDatasetsTreeResponse for shaping.
 */
using System.Net;
using FluentValidation.Results;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using ZaldeTec.Core.Constants;
using ZaldeTec.Middlewares;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;
using JsonException = Newtonsoft.Json.JsonException;
using DuplicateNameException = System.Data.DuplicateNameException;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// The order of steps matters: flat configs are prepared before conditional formatting and
        /// formula validation, and ApplyFor is stamped on each item before the field checks and
        /// formula preparation run.
        /// </summary>
        private async Task<List<string>> ValidateAndPrepareInputDataAsync(DashboardItemInputViewModelOld dashboardItem, Dashboard dashboard)
        {
            var warnings = new List<string>(capacity: 2);

            // Defaulting here lets every later step dereference DataConfigAdditional without null
            // checks.
            dashboardItem.DataConfigAdditional ??= new DataConfigAdditional();

            // The prepared result replaces the incoming flat configs, so later steps see only the
            // prepared form.
            dashboardItem.FlatDataConfigs = _dataConfigService.PrepareFlatDataConfigs(dashboardItem.FlatDataConfigs!);
            // TotalsMode goes through the same preparation, but only when it is present.
            if (dashboardItem.DataConfigAdditional.TotalsMode is not null)
                dashboardItem.DataConfigAdditional.TotalsMode = _dataConfigService.PrepareFlatDataConfigs(dashboardItem.DataConfigAdditional.TotalsMode!);
            
            // Uses the flat configs prepared above, so it has to run after that call.
            _dataConfigService.PrepareConditionalFormat(dashboardItem.DataConfigAdditional, dashboardItem.FlatDataConfigs!);

            // Any non-success status aborts the request with the messages joined by newlines, so
            // messages "A" and "B" become "A\nB".
            var validationResult = _dataConfigService.ValidateFormulas(dashboardItem);
            if (validationResult.Status != Core.Operations.StatusOperation.Success)
                throw new Exception(string.Join('\n', validationResult.Result!));

            // When DataConfigs is null, the filter warnings and ApplyFor stamping are skipped, but
            // the later calls still receive the null value.
            if (dashboardItem.DataConfigs is not null)
            {
                var applicationId = dashboard.ApplicationId;

                // The application id comes from the owning dashboard, not from the item.
                warnings.AddRange(await _warningsCollectingService.CollectFormulaFiltersWarningsAsync(dashboardItem.DataConfigs, applicationId));

                foreach (var key in dashboardItem.DataConfigs.Keys)
                {
                    // Items under the "columns" key get RowOrColumnType.columns and items under
                    // "rows" get RowOrColumnType.rows; any other key resets ApplyFor to null.
                    dashboardItem.DataConfigs[key].Data.ForEach(item =>
                        item.Properties.ApplyFor = key switch
                        {
                            "columns" => RowOrColumnType.columns,
                            "rows" => RowOrColumnType.rows,
                            _ => (RowOrColumnType?)null
                        });
                }
            }

            _dataConfigService.CheckDataConfigFieldsExistence(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional);
            
            _formulasService!.PrepareDataConfigAdditional(dashboardItem.DataConfigs!, dashboardItem.DataConfigAdditional, dashboard.ApplicationId, dashboardItem!.GraphType);
            
            _formulasService!.PrepareFormulasInDataConfig(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId, true, false);
            
            _formulasService.PrepareDataFlatDataConfig(dashboardItem.FlatDataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId, true);

            // Every graph type gets the row-limit check; a handler without a QueryLimit yields 0
            // through GetValueOrDefault.
            var queryLimit = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(dashboardItem.GraphType).QueryLimit.GetValueOrDefault();
            // View options are checked only when supplied. A graph type whose handler has no
            // QueryLimit is checked against 0.
            dashboardItem.ViewOptions?.CheckValues(queryLimit);

            // A null result means there were no extra hints, so the status check below is skipped.
            var extraHintsValidationResult = ValidateExtraHint(dashboardItem.DataConfigAdditional?.ExtraHints);
            if (extraHintsValidationResult?.Status == Core.Operations.StatusOperation.Exception)
            {
                switch (extraHintsValidationResult!.Exception)
                {
                    case FieldDoesntExistException: 
                        // Hints that name no fields are dropped without failing the request.
                        dashboardItem.DataConfigAdditional.ExtraHints = null;
                        break;
                    case DuplicateNameException:
                        // A duplicate hint fails the request; the exception message is used as the
                        // localization key.
                        throw new Exception(Localizer[extraHintsValidationResult!.Exception!.Message]);
                }
            }

            // The conditional display source is looked up in the flat configs after its prefix is
            // stripped; the dictionary indexer throws if that key is absent.
            if (!string.IsNullOrEmpty(dashboardItem.DataConfigAdditional.ConditionalDisplayViewModel?.Source))
                dashboardItem.DataConfigAdditional.ConditionalDataConfigItem =
                    dashboardItem.FlatDataConfigs
                        [ConditionalService.GetFlatDataKeyWithoutPrefix(dashboardItem.DataConfigAdditional.ConditionalDisplayViewModel.Source)];
            
            // Removing inapplicable filters yields a warning rather than an error, so the item is
            // still accepted.
            if (await _dataConfigService!.RemoveInapplicableFiltersAsync(dashboardItem.DataConfigAdditional.DataFilterGroups, dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId))
                warnings.Add(LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString());

            #region Check all Aliases uniqueness
            // DataConfigs is dereferenced without a null check at this point.
            if (!dashboardItem.DataConfigs!.IsAliasesUniqueness())
                throw new Exception(LocalizerShared["AllAliasesShouldBeUnique"].ToString());
            #endregion Check all Aliases uniqueness

            return warnings;
        }

        /// <summary>
        /// Known exceptions get specific messages and status codes; anything else is logged and
        /// returned with its raw message and the helper's default status.
        /// </summary>
        private IActionResult HandleValidateAndPrepareInputDataException(Exception exception)
        {
            switch (exception)
            {
                // Only a Redirect action is handled here; a TokenMissingException with any other
                // action falls through to the default branch.
                case TokenMissingException ex when ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect:
                    _logger.LogTrace("Redirect to get TGS for external service.");
                    // RedirectPreserveMethod keeps the original HTTP method and body, and the
                    // memory key tells the token endpoint which stored request to resume after the
                    // callback.
                    return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dashboard-item-data-load&memoryKey={ex.MemoryKey}");
                case FormulaSyntaxException ex:
                    // Prefixes the failing formula when known, producing "formula = message".
                    return ResponseHelper.ErrorResponse(ex.SourceFormula != null
                        ? $"{ex.SourceFormula} = {ex.Message}"
                        : ex.Message);
                case FieldNotFoundException ex:
                    // The formula title is added only when the field was referenced inside a named
                    // formula.
                    return ResponseHelper.ErrorResponse(string.IsNullOrEmpty(ex.FormulaTitle)
                        ? $"Field {ex.NotFoundField} not found"
                        : $"Field {ex.NotFoundField} not found in formula \"{ex.FormulaTitle}\"");
                case FormulaNotFoundException ex:
                    return ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", ex.FormulaName].ToString(),
                        (int)HttpStatusCode.NotFound);
                case FormulaCycleReferenceDetectException ex:
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["FormulaHaveCycleReference", ex.Formula!, ex.CycledFormula!].ToString());
                case FormulaDifferentModeException:
                    return ResponseHelper.ErrorResponse(Localizer["FormulaDifferentMode"].ToString());
                case SpecifiedFieldsCouldNotBeConnected:
                    return ResponseHelper.ErrorResponse(LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString(), (int)HttpStatusCode.UnprocessableEntity);
                case FormulaNotFoundDatasetException ex:
                    return ResponseHelper.ErrorResponse(LocalizerShared["DashboardItemDatasetNotInModel", ex.EntitySource].ToString(), (int)HttpStatusCode.UnprocessableEntity);
                case FormulaParsingReferenceNotFoundException ex:
                    return ResponseHelper.ErrorResponse(ex.ToString());
                case InvalidTypeGardeBexException ex:
                    return ResponseHelper.ErrorResponse(String.Format(Localizer["InvalidTypeGardeBex"].ToString(), ex.StartPosition ));
                default:
                    // Unrecognized exceptions are logged at error level before the generic
                    // response below.
                    _logger.LogError(exception, "Необработанное исключение при обработке конфигов");
                    break;
            }

            return ResponseHelper.ErrorResponse(exception.Message);
        }

        private static IOperationResult<ExtraHint?>? ValidateExtraHint(ExtraHint? extraHint)
        {
            // Null means there is nothing to validate, and the caller treats it as a pass.
            if (extraHint is null) return null;

            // Both FlatDataConfigs and CurrentKeys being null or empty counts as an empty hint.
            if ((extraHint.FlatDataConfigs is null || extraHint.FlatDataConfigs.Count == 0)
                && (extraHint.CurrentKeys is null || extraHint.CurrentKeys.Count == 0))
                return OperationResult.Error<ExtraHint?>(new FieldDoesntExistException("FlatDataConfigs", "EmptyHintFields"));

            // Hints are duplicates when they share a (Formula, FormatName) pair. For example,
            // three configs where two share a pair give 2 distinct values against a count of 3, so
            // the check fails. When FlatDataConfigs is null, both sides are null and the check
            // passes.
            if (extraHint.FlatDataConfigs?.Values.Select(x => 
                    (x.Properties.Formula, x.Properties.FormatName)
                ) .Distinct().Count() != extraHint.FlatDataConfigs?.Count)
                return OperationResult.Error<ExtraHint?>(new DuplicateNameException("DuplicateHint"));

            return OperationResult.Success(extraHint);

        }

        /// <summary>
        /// Получение дерева наборов данных, по которому можно будет обращаться к данным в формулах и визуализациях
        /// </summary>
        /// <param name="datasource_id" example="1">Идентификатор источника данных</param>
        /// <returns>Дерево доступных наборов данных из источника</returns>
        [HttpGet("datasets-tree")]
        [ProducesResponseType(typeof(DatasetsTreeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSetsTreeAsync(int datasource_id)
        {
            // A read-only lookup, since the entity is only used to build the response.
            var target = await Db.DataSources
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == datasource_id);

            if (target is null)
            {
                // Sets the 404 status directly and returns a JsonResult with an error field,
                // instead of going through ResponseHelper.
                Response.StatusCode = (int)HttpStatusCode.NotFound;
                return new JsonResult(new { error = LocalizerShared["DataSourceIsNotFound"].ToString() });
            }

            // Wrapped in a one-element list because the tree builder works on a list of sources.
            List<DataSource> sources = new List<DataSource> {target};

            // Only datasets the caller may read are included, filtered to this source and sorted
            // by name. They replace the navigation collection on the untracked entity.
            var targetDs = await (await AccessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read))
                .Where(x => x.DataSourceId == target.Id)
                .OrderBy(dset => dset.Name)
                .AsNoTracking()
                .ToListAsync();

            target.DataSets = targetDs;

            var allDataSetsIds = sources.SelectMany(dataSource => dataSource.DataSets.Select(ds => ds.Id)).ToList();

            // Collects ids of datasets that have at least one finished transfer job; ToHashSet
            // runs this query synchronously.
            var loadedDataSetsIds = Db.DataTransferJobInfos
                .Where(d => allDataSetsIds.Contains(d.EtlTableId)
                            && d.Status == DataTransferJobStatus.Finished)
                .Select(i => i.EtlTableId)
                .ToHashSet();

            var result = BuildDatasetsTreeResponse(sources, loadedDataSetsIds);

            return Ok(result);
        }

        /// <summary>
        /// Aggregate datasets are left out of the tree. Direct datasets count as loaded even
        /// without a finished transfer job.
        /// </summary>
        private static DatasetsTreeResponse BuildDatasetsTreeResponse(List<DataSource> sources, HashSet<int> loadedDataSetsIds)
        {
            var dataSourceTrees = sources.Select(source => new DataSourceTree
            {
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                DataSourceType = source.DataSourceType.ToString(),
                Category = source.Category.ToString(),
                DataSets = source.DataSets
                    .Where(s => s.Type != EtlTableType.Aggregate)
                    .Select(set => new DataSetTree
                    {
                        Id = set.Id,
                        Name = set.Name,
                        Description = set.Description,
                        IsLoaded = set.IsDirect || loadedDataSetsIds.Contains(set.Id),
                        IsDirect = set.IsDirect
                    }).ToList()
            }).ToList();

            return new DatasetsTreeResponse { DataSources = dataSourceTrees };
        }
    }
}
