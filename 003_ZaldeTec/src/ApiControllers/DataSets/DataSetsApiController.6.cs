using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Formulas.Models;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.NameSuggestions;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Formula;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;


using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// Change calendar.
        /// </summary>
        /// <remarks>
        /// You need 'edit' access to perform this operation.
        /// </remarks>
        [HttpPut("dataset/calendar/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> ChangeCalendarAsync(
            [FromBody] CalendarViewModel calendarInput,
            [FromRoute] int id)
        {
            // Only a TokenMissingException whose action is Redirect is turned into a redirect.
            // Every other exception propagates out of this action.
            try
            {
                IOperationResult op = await _calendarDataSetsService.ChangeCalendarAsync(calendarInput, User, id, HttpContext.RequestAborted);
                // InProgress maps to 409. Every status not listed, including not found, falls
                // through to 404.
                switch (op.Status)
                {
                    case StatusOperation.Success:
                        return Ok(new SuccessResponse(Localizer["DataSetWasEditedSuccessfully"]));
                    case StatusOperation.Exception:
                        return BadRequest(new ErrorResponse(op.Exception.Message));
                    case StatusOperation.AccessDenied:
                        return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"])){ StatusCode = StatusCodes.Status403Forbidden };
                    case StatusOperation.Conflict:
                        return new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"])){ StatusCode = StatusCodes.Status409Conflict};
                    default:
                        return new JsonResult(new ErrorResponse(Localizer["NotFound"])){ StatusCode = StatusCodes.Status404NotFound };
                }
            }
            catch (TokenMissingException e)
                when (e.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogInformation("Redirect to get TGS for external service.");
                // RedirectPreserveMethod answers with 308, so the client repeats the PUT with the
                // same body against the token endpoint. The callback link rebuilds this route with
                // the same id, so the edit can be replayed once the token exists. The memory key
                // ties the replay to the pending token request.
                string url = $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/calendar/{id}&memoryKey={e.MemoryKey}";
                return RedirectPreserveMethod(url);
            }
        }

        /// <summary>
        /// Delete calendar.
        /// </summary>
        /// <remarks>
        /// You need 'delete' access to perform this operation.
        /// </remarks>
        /// <param name="id">DataSet id</param>
        /// <response code="307">Transfers DELETE request to the DeleteDataSet action</response>
        [HttpDelete("dataset/calendar/{id}")]
        [ProducesResponseType(StatusCodes.Status307TemporaryRedirect)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteCalendarAsync([FromRoute] int id)
        {
            var dataset = await Db.DataSets.SingleOrDefaultAsync(f => f.Id == id);

            // Only a dataset that exists and is not a calendar is refused here. Both failed checks
            // are written to the audit log before the 400.
            if (dataset != null && dataset.Type is not EtlTableType.Calendar)
            {
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", dataset.Name, id, "Failed", "The specified DataSet is not a calendar");
                return new JsonResult(new ErrorResponse(Localizer["DataSetIsNotCalendar"].ToString())) { StatusCode = StatusCodes.Status400BadRequest };
            }

            // RedirectToActionPreserveMethod answers with 307, so the client resends a DELETE
            // rather than a GET. A missing dataset also gets here, which leaves the not-found
            // answer to DeleteDataSet.
            return RedirectToActionPreserveMethod("DeleteDataSet", routeValues: new { id });
        }

            /// <summary>
            /// Duplicate dataset.
            /// </summary>
            /// <remarks>
            /// You need 'duplicate' access to perform this operation.
            /// </remarks>
            /// <response code="200">Dataset has been successfully duplicated.</response>
            /// <response code="404">Dataset not found.</response>
            /// <response code="403">You don't have access to this resource.</response>
        [HttpPost("dataset/{id:int}/duplicate")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Duplicate)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DuplicateDataSet([FromRoute] int id, [FromBody] DuplicateDataSetRequest input = null)
        {
            // All four navigations are loaded because the duplication receives this entity as its
            // source. Fields are ordered by Id so the copy is built from them in a stable order.
            DataSet originalDataSet = await Db.DataSets
                .Include(x => x.DataSource)
                .Include(x => x.Parameters)
                .Include(d => d.DataSetTransformations)
                .Include(d => d.Fields.OrderBy(y => y.Id))
                .SingleOrDefaultAsync(f => f.Id == id);

            if (originalDataSet == null)
            {
                // No name is recorded because no dataset was loaded.
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "dataSet", null, id, "Failed", "DataSet is not found");
                return new JsonResult(new ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString())) { StatusCode = StatusCodes.Status404NotFound };
            }

            // Access is checked only after loading, so an unknown id gives 404 even for a caller
            // who would be denied.
            if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(originalDataSet, AllowOperationType.Duplicate))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            DataSet duplicatedDataSet;
            try
            {
                duplicatedDataSet = await DataSetsService.DuplicateDataSetAsync(originalDataSet, await UsersService.GetCurrentUserIdAsync());
            }
            catch (SubDatasetNodeNotExistException)
            {
                return ResponseHelper.ErrorResponse(Localizer["SubDatasetNodeNotFound"], StatusCodes.Status400BadRequest);
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
            }

            // The body is optional, so input can be null. Binding to an application happens only
            // when an application id is sent, and always after the copy has been created.
            if (input?.ApplicationId is not null)
            {
                await _modelService.BindDuplicatedDataSetToApplicationAsync(input.ApplicationId, originalDataSet,
                    duplicatedDataSet);
                // The application's modified info is refreshed after the binding, so it reflects
                // the newly attached dataset.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId.Value);
            }

            return Ok(new SuccessResponse(Localizer["DataSetWasDuplicatedSuccessfully"].ToString(),
                duplicatedDataSet.Id));
        }

        /// <summary>
        /// Get date limits for specified field (General period)
        /// </summary>
        /// <remarks>
        /// You need 'WatchingContent' access to perform this operation.
        /// </remarks>
        /// <response code="200">NOTE: Returns null if there are no min/max values saved in the calendar</response>
        /// <response code="400">You can specify only datetime fields.</response>
        /// <response code="403">You don't have access to this resource.</response>
        /// <response code="404">Field with specified id was not found.</response>
        [HttpGet("etl-set-check-date-limits")]
        [ProducesResponseType(typeof(DateLimitsViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken)
        {
            DataSetField dataSetField = await Db.DataSetFields
                .Include(f => f.DataSet)
                .SingleOrDefaultAsync(f => f.Id == fieldId, cToken);

            // Existence is checked first, then the data type, then access. A missing field
            // therefore gives 404 and a wrong type gives 400 before any access check.
            if (dataSetField == null)
            {
                return new JsonResult(new ErrorResponse(LocalizerShared["WrongId", fieldId].ToString())) { StatusCode = StatusCodes.Status404NotFound };
            }

            // Only DateTime and Date fields have date limits; every other type is rejected.
            if (dataSetField.DataType is not (DataSetFieldDataType.DateTime or DataSetFieldDataType.Date))
            {
                return new JsonResult(new ErrorResponse(LocalizerShared["WrongType", dataSetField.DataType].ToString())) { StatusCode = StatusCodes.Status400BadRequest };
            }

            // Access is checked on the field's parent dataset, not on the field itself. DataSet is
            // available because it was included in the query above.
            if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(dataSetField.DataSet.Id, AllowOperationType.Read, cToken))
            {
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
            }

            // The result can be null when no min/max values are saved. With the default ASP.NET
            // Core output formatters, a null value passed to Ok is written as 204 No Content.
            DateLimitsViewModel result = await _calendarDataSetsService.GetDateLimitsForFieldAsync(fieldId, cToken);
            return Ok(result);
        }

        /// <summary>
        /// Delete datasets from list
        /// </summary>
        /// <remarks>
        /// You need 'delete' access to perform this operation.
        /// </remarks>
        /// <response code="200">DataSets were successfully deleted.</response>
        /// <response code="400">Can be caused by: <br />1.Some datasets not found.<br />2.Some datasets are tokenized<br /> 3.Some datasets are linked with applications.</response>
        /// <response code="403">You don't have access to this resource.</response>
        /// <response code="404">DataSets with some ids were not found.</response>
        [HttpPost("datasets/delete")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> BulkDeleteDataSetsAsync([FromBody] BulkDeleteDataSetsRequest deleteModel, CancellationToken cToken = default)
        {
            await UsersService.GetCurrentUserIdAsync();
            // Deletion access is required on every id in the list. One denied id makes the whole
            // request return 403 before anything is deleted.
            if (!await AccessCheckerFacade.CheckAllAccessResourcesAsync<DataSet, int>(deleteModel.DataSetIds, AllowOperationType.Delete, cToken))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // The service's operation result decides the final status. The success message is used
            // only when that result is successful.
            return ResponseHelper.CreateResponse(await DataSetsService.BulkDeleteDataSetsAsync(deleteModel.DataSetIds, true, cToken),
            Localizer["AllDataSetsWasDeletedSuccessfully"]);
        }

        /// <summary>
        /// Finds <seealso cref="DataSource"/> for a <seealso cref="DataSet"/> that will have to be modified by current dataset operation.<br />
        /// NOTE: Can return empty list
        /// </summary>
        /// <param name="id">DataSet(type=flow) id</param>
        /// <param name="input">Object, that contains collection of uids <seealso cref="DataSet"/>, that should be removed from current update tree</param>
        /// <remarks><para>You need 'WatchingContent' access to see this component.</para>
        /// <para>You need 'WatchingContent' access to see all the data sources.</para></remarks>
        /// <response code="200">Object with collections of <seealso cref="DataSource"/>, divided to 3 groups:<br />
        ///<list type="bullet"><item>Source was in DS tree before, and will stay in the same DS tree after operation.<br /> For example, data set was with uid 'a7293b35-0edf-11ec-8eac-859bb851a192' before edit, and with the same uid after edit.</item>
        ///<item>Source was in DS tree before, and will be moved to Temp folder after operation. <br />For example, data set was with uid 'a7293b35-0edf-11ec-8eac-859bb851a192' before edit, and with uid '861a849f-d855-4ef7-bb63-7a73b9004666' after edit.</item>
        ///<item>Source wasn't in tree earlier (wa added during edit), and will be added to Temp folder after operation.</item> </list></response>
        /// <response code="400">Error caused during processing request.</response>
        [HttpPost("dataset/{id:int}/modifiable-sources")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetModifiableDataSourcesPaginator([FromRoute] int id, [FromBody] DataSourcePageRequest input)
        {
            // The result can be an empty list when no data source would be touched by the
            // operation.
            return ResponseHelper.CreateResponse((await _dataSourceService.GetModifiableDataSourceAsync(input, id)));
        }

        /// <summary>
        /// Get meta-information for dataset.
        /// </summary>
        /// <response code="404">DataSet id is not valid</response>
        /// <response code="403">You don't have needed access to this resource.</response>
        [HttpGet("dataset/{datasetId}/metadata")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetDataSetMetaInformationAsync([FromRoute] int datasetId, [FromQuery] Guid applicationId, CancellationToken cToken = default)
        {
            try
            {
                // Initialization for the application runs before the metadata is read. A missing
                // token from either call is caught below and turned into a redirect.
                await _applicationDataContainer.InitializeAsync(applicationId, cToken);

                return ResponseHelper.CreateResponse(await _metaInfoService.GetDataSetMetaInformationAsync(datasetId, applicationId, cToken));
            }
            catch (TokenMissingException e)
                when (e.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogInformation("Redirect to get TGS for external service.");
                // The callback link repeats both the dataset id and the application id, so the
                // redirected request can be rebuilt in full.
                string url = $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/{datasetId}/metadata?applicationId={applicationId}&memoryKey={e.MemoryKey}";
                return RedirectPreserveMethod(url);
            }
        }

        /// <summary>
        /// Get list of all datasets for current application with meta columns marking.
        /// </summary>
        /// <response code="403">You don't have needed access to this resource.</response>
        [HttpGet("datasets/metadata")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetApplicationDataSetsMetaInformation([FromQuery] Guid applicationId,
            CancellationToken cToken = default)
        {
            try
            {
                // As in the single-dataset metadata action, initialization runs first. A missing
                // token from either call leads to the redirect below.
                await _applicationDataContainer.InitializeAsync(applicationId, cToken);
                return ResponseHelper.CreateResponse(
                    await _metaInfoService.GetApplicationDataSetsMetaInformation(applicationId));
            }
            catch (TokenMissingException e)
                when (e.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogInformation("Redirect to get TGS for external service.");
                // The callback link carries the application id, so the list is read again for the
                // same application after the token is obtained.
                string url = $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/datasets/metadata?applicationId={applicationId}&memoryKey={e.MemoryKey}";
                return RedirectPreserveMethod(url);
            }
        }
    }
}
