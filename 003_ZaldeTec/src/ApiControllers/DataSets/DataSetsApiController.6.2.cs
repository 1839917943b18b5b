/*
 * Adds data-set endpoints to the partial API controller: changing and deleting calendars,
 * duplicating a data set, reading date limits of a date field, bulk deletion, listing modifiable
 * sources, and reading metadata. Each action checks existence, type or access where needed, then
 * calls a service and turns the outcome into a localized JSON response with a status code. The
 * actions share the controller's database context, localizers, audit, access and logging members,
 * and keep no state between calls. Three actions catch a token-missing exception that asks for a
 * redirect, and send the caller to the token-creation endpoint with a callback to the same route,
 * so the request is replayed once a token exists.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.DataSetTransformations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Filtering.DataSets;
using ZaldeTec.Core.Filtering.DataSetTransformations;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Sorting.DataSets;
using ZaldeTec.Core.Sorting.DataSetTransformations;
using ZaldeTec.Core.SqlQueriesFactories;
using ZaldeTec.Core.SqlQueriesFactories.CalendarAvailableDates;
using ZaldeTec.Core.SqlQueriesFactories.ConstrainedUniqueValues;
using ZaldeTec.Core.SqlQueriesFactories.DataSetPreview;
using ZaldeTec.Core.SqlQueriesFactories.DataSetProperties;
using ZaldeTec.DataStructures;
using ZaldeTec.DocumentationService;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Exceptions.Concrete.TransformationException;
using ZaldeTec.Exceptions.Concrete.UnionFields;
using ZaldeTec.Infrastructure.Attributes.Logs;
using ZaldeTec.Infrastructure.Exceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Services.Abstract;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Swagger.Attributes.UiParameters;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSourceParameters;
using ZaldeTec.ViewModels.Etl;
using System.Security.Claims;
using static Microsoft.AspNetCore.Http.StatusCodes;
using static ZaldeTec.Core.Constants.SortingConstants.DataSet;
using static ZaldeTec.Core.AnalyticFunctions.TableCalculationsConstants;
using JoinTypeCore = ZaldeTec.Core.Enums.JoinType;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Updates a data set's calendar settings through lzf, which returns an operation result whose
    /// status picks the HTTP response.
    /// </summary>
    [HttpPut("dataset/calendar/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> ChangeCalendarAsync([FromBody] CalendarViewModel calendarInput,
        [FromRoute] int id)
    {
        try
        {
            IOperationResult result =
                await lzf.ChangeCalendarAsync(calendarInput, User, id);
            // Any status not listed, including one added to the enum later, falls through to 404.
            // Loading is answered with 409 even though that code is not in the declared response
            // types.
            return result.Status switch
            {
                StatusOperation.Success => Ok(new SuccessResponse(Localizer["DataSetWasEditedSuccessfully"])),
                StatusOperation.Failed => BadRequest(new ErrorResponse(result.Exception.Message)),
                StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"])
                    { StatusCode = Status403Forbidden }),
                StatusOperation.Loading => new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"])
                    { StatusCode = Status409Conflict }),
                _ => new JsonResult(new ErrorResponse(Localizer["NotFound"])
                    { StatusCode = Status404NotFound })
            };
        }
        catch (TokenMissingException ex)
            when (ex.Action == ActionReceiveToken.Redirect)
        {
            // Получить новый TGS и редирект обратно
            lyt.LogInformation("Redirect to get TGS for external service.");
            // RedirectPreserveMethod answers 307, so the client repeats the PUT to the token
            // endpoint. The memory key ties the new token to this request, and the callback link
            // brings the caller back to the same calendar route.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/calendar/{id}&memoryKey={ex.MemoryKey}");
        }
    }

    /// <summary>
    /// Does not delete anything itself. It only rejects ids that name a data set of another type,
    /// then hands the request to the general delete action.
    /// </summary>
    [HttpDelete("dataset/calendar/{id}")]
    [ProducesResponseType(Status307TemporaryRedirect)]
    [ProducesResponseType(typeof(ErrorResponse), Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteCalendarAsync([FromRoute] int id)
    {
        // The pattern matches only when a row exists and its type is not Calendar. If no row has
        // this id, the check is skipped and the redirect still happens, so the delete action
        // decides how to answer a missing id.
        if (await Db.DataSets.SingleOrDefaultAsync(f => f.Id == id) is
            { Type: not EtlTableType.Calendar } dataSet)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete,
                "dataSet", dataSet.Name, id, "Failed", "The specified DataSet is not a calendar");
            return new JsonResult(new ErrorResponse(Localizer["DataSetIsNotCalendar"].ToString()))
            {
                StatusCode = Status400BadRequest
            };
        }

        // PreserveMethod true with Permanent false gives the declared 307, so the client reissues
        // a DELETE rather than a GET. A null controller name keeps the redirect on this
        // controller.
        return new RedirectToActionResult("DeleteDataSet", null, new { id })
        {
            PreserveMethod = true,
            Permanent = false
        };
    }

    /// <summary>
    /// Copies a data set for the current user. If a body carries an application id, the copy is
    /// also bound to that application.
    /// </summary>
    [HttpPost("dataset/{id:int}/duplicate")]
    [ProducesResponseType(Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Duplicate)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DuplicateDataSet([FromRoute] int id, [FromBody] DuplicateDataSetRequest? input = null)
    {
        // Loads everything the duplicate service gets: source, parameters, transformations, and
        // fields. The filtered include orders the fields by ascending Id before they are handed
        // over.
        var dataset = await Db.DataSets
            .Include(x => x.DataSource)
            .Include(x => x.Parameters)
            .Include(d => d.DataSetTransformations)
            .Include(d => d.Fields.OrderBy(y => y.Id))
            .SingleOrDefaultAsync(f => f.Id == id);
        if (dataset is null)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Duplicate,
                "dataSet", null, id, "Failed", "DataSet is not found");
            return new JsonResult(new ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString()))
            {
                StatusCode = Status404NotFound
            };
        }

        // Runs after the lookup, so an unknown id answers 404 before any access decision is made.
        if (!await AccessCheckerFacade.CheckAsync(dataset, AllowOperationType.Duplicate))
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), Status403Forbidden);
        }

        DataSet duplicateDataSet;
        try
        {
            var currentUserId = await UsersService.GetCurrentUserIdAsync();
            duplicateDataSet = await DataSetsService.DuplicateDataSetAsync(dataset, currentUserId);
        }
        catch (SubDatasetNodeNotExistException)
        {
            return ResponseHelper.ErrorResponse(Localizer["SubDatasetNodeNotFound"], Status400BadRequest);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, Status400BadRequest);
        }
        // Binding happens only after the copy succeeded. A missing body or a null application id
        // skips it, and the response still carries the new data set's id.
        if (input?.ApplicationId is not null)
        {
            await _modelService.BindDataSetToApplicationAsync(input.ApplicationId, duplicateDataSet);
            await lzd.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId.Value);
        }

        return Ok(new SuccessResponse(Localizer["DataSetWasDuplicatedSuccessfully"].ToString(), duplicateDataSet.Id));
    }

    /// <summary>
    /// The field id comes from the query string. Checks run in a fixed order: missing field gives
    /// 404, a type other than Date or DateTime gives 400, and no read access to the owning data set
    /// gives 403.
    /// </summary>
    [HttpGet("etl-set-check-date-limits")]
    [ProducesResponseType(typeof(DateLimitsViewModel), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken)
    {
        // The owning data set is included because the access check needs its id.
        var field = await Db.DataSetFields
            .Include(f => f.DataSet)
            .SingleOrDefaultAsync(f => f.Id == fieldId, cToken);
        if (field is null)
        {
            return new JsonResult(new ErrorResponse(LocalizerShared["WrongId", fieldId].ToString()))
            {
                StatusCode = Status404NotFound
            };
        }

        // Reads as "neither Date nor DateTime". For example, a field of any other data type is
        // rejected here before any limits are queried.
        if (field.DataType is not DataSetFieldDataType.Date and not DataSetFieldDataType.DateTime)
        {
            return new JsonResult(new ErrorResponse(LocalizerShared["WrongType", field.DataType].ToString()))
            {
                StatusCode = Status400BadRequest
            };
        }

        var isAccessible = await ResourceService.IsResourceAccessible(User, ResourceType.DataSet,
            field.DataSet.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);
        if (!isAccessible)
        {
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()))
            {
                StatusCode = Status403Forbidden
            };
        }
        // The limits come from lzf for the field id, and the result object is returned directly as
        // the 200 body rather than wrapped in a success response.
        var dateLimits = await lzf.GetDateLimitsForFieldAsync(fieldId, cToken);
        
        return Ok(dateLimits);
    }

    /// <summary>
    /// Deletes several data sets in one request, after one access check over the whole list of ids.
    /// </summary>
    [HttpPost("datasets/delete")]
    [ProducesResponseType(typeof(SuccessResponse), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> BulkDeleteDataSetsAsync([FromBody] BulkDeleteDataSetsRequest deleteModel,
        CancellationToken cancellationToken = default)
    {
        var userId = await UsersService.GetCurrentUserIdAsync();
        // The ids are turned into strings for the resource check. If the check fails, nothing is
        // deleted and the request ends with 403.
        var isAccessible = await ResourceService.IsAllResourcesAccessible(
            userId, ResourceType.DataSet,
            deleteModel.DataSetIds.Select(id => id.ToString()),
            ZaldeTecOperations.Delete, cancellationToken);
        if (!isAccessible)
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), Status403Forbidden);

        // The service returns an operation result, and the response helper turns it into the
        // status and message. The success text is used only when the operation succeeded.
        var operationResult = await DataSetsService.BulkDeleteDataSetsAsync(deleteModel.DataSetIds, true, cancellationToken);

        return ResponseHelper.CreateResponse(operationResult, Localizer["AllDataSetsWasDeletedSuccessfully"]);
    }

    /// <summary>
    /// Uses POST so that paging and filter settings can travel in the body. The route id and the
    /// page request are passed unchanged to lyw.
    /// </summary>
    [HttpPost("dataset/{id:int}/modifiable-sources")]
    [ProducesResponseType(typeof(SuccessResponse), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetModifiableDataSourcesPaginator([FromRoute] int id, [FromBody] DataSourcePageRequest input)
    {
        var operationResult = await lyw.GetModifiableDataSourceAsync(input, id);
        return ResponseHelper.CreateResponse(operationResult);
    }

    /// <summary>
    /// Returns metadata for one data set within the application given in the query. The service
    /// result is turned into a response by the shared helper.
    /// </summary>
    [HttpGet("dataset/{datasetId}/metadata")]
    [ProducesResponseType(typeof(SuccessResponse), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetDataSetMetaInformation(
        [FromRoute] int datasetId, [FromQuery] Guid applicationId)

    {
        try
        {
            var metaInfo = await lzg.GetDataSetMetaInformationAsync(datasetId, applicationId);
            return ResponseHelper.CreateResponse(metaInfo);
        }
        
        catch (TokenMissingException ex)
            when (ex.Action == ActionReceiveToken.Redirect)
        {
            // Получить новый TGS и редирект обратно
            lyt.LogInformation("Redirect to get TGS for external service.");
            // The callback link repeats the route and the applicationId query value, so the same
            // metadata request can be made again after the token is created.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset/{datasetId}/metadata?applicationId={applicationId}&memoryKey={ex.MemoryKey}");
        }
        
    }

    /// <summary>
    /// Same redirect handling as the single data-set variant, but here the access declared is read
    /// on the application, and the metadata is fetched for all of its data sets at once.
    /// </summary>
    [HttpGet("datasets/metadata")]
    [ProducesResponseType(typeof(SuccessResponse), Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), Status403Forbidden)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetApplicationDataSetsMetaInformation(
        [FromQuery] Guid applicationId)
    {
        try
        {
            var application =
                await lzg.GetApplicationDataSetsMetaInformation(applicationId);
            return ResponseHelper.CreateResponse(application);
        }
        catch (TokenMissingException ex)
            when (ex.Action == ActionReceiveToken.Redirect)
        {
            // Получить новый TGS и редирект обратно
            lyt.LogInformation("Redirect to get TGS for external service.");
            // Only the applicationId is carried in the callback, since this route has no path
            // parameters.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/datasets/metadata?applicationId={applicationId}&memoryKey={ex.MemoryKey}");
        }
    }
}
