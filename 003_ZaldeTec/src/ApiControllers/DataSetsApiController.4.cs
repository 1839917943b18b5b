using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Caching.FusionCaching;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Enums.DataStructures;
using ZaldeTec.Core.Enums.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Helpers.Extensions;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.ClaimsConstants;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.JWTPermissions.Attributes;
using ZaldeTec.Middlewares;
using ZaldeTec.Middlewares.Sqp;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.ResourcesAuth.Models.Enums;
using ZaldeTec.QLickServices.Services.QrsClientServices;
using ZaldeTec.QLickServices.Services.QrsClientServices.Emums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.QLicenceHub;
using ZaldeTec.Services.QlikAPIServices.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Services.Tokens;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.Services.Resource;
using ZaldeTec.UserAuth;
using ZaldeTec.UserAuth.Extensions;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.ApplicationSchedule;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Forms;
using ZaldeTec.ViewModels.ResourceService.DTO;
using ZaldeTec.ViewModels.Responses.Pagination;
using ZALDETEC.UI.Routes;
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using NullValueHandling = ZaldeTec.Models.NullValueHandling;

namespace ZaldeTec.ApiControllers;

public sealed partial class DataSetsApiController : ControllerBase
{
	/// <summary>
	/// Endpoint allows to change calendar data types.
	/// </summary>
	/// <param name="calendarInput">Calendar settings.</param>
	/// <param name="id">DataSet's id.</param>
	/// <returns>If success - returns SuccessResponse-DTO, otherwise some ErrorResponses.</returns>
	/// <response code="200">When no errors.</response>
	/// <response code="400">When the change fails.</response>
	/// <response code="403">When access is denied.</response>
	/// <response code="404">When the DataSet cannot be found.</response>
	/// <response code="409">When the data is loading.</response>
	[HttpPut("dataset/calendar/{id}")]
	[ProducesResponseType(typeof(SuccessResponse), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting()]
	public async Task<IActionResult> ChangeCalendarAsync([FromBody] CalendarViewModel calendarInput, [FromRoute] int id)
	{
		try
		{
			var result = await _dataSetsService.ChangeCalendarAsync(calendarInput, User, id);
			// Any status not listed here, including a not-found result, falls through to the 404
			// response. So a new StatusOperation value added to the service will surface as "not
			// found" until it is mapped here.
			return result.Status switch
			{
				Core.Operations.StatusOperation.Success => Ok(new SuccessResponse(_localizer["DataSetWasEditedSuccessfully"])),
				Core.Operations.StatusOperation.Error => BadRequest(new ErrorResponse(result.Exception.Message)),
				Core.Operations.StatusOperation.Forbidden => new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"], null)) { StatusCode = StatusCodes.Status403Forbidden },
				Core.Operations.StatusOperation.DataSetIsLocked => new JsonResult(new ErrorResponse(_localizerShared["DataIsLoading"], null)) { StatusCode = 409 },
				_ => new JsonResult(new ErrorResponse(_localizer["NotFound"], null)) { StatusCode = StatusCodes.Status404NotFound },
			};

		}
		catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
		{
			_logger.LogTrace("Redirect to get TGS for external service.");
			// RedirectPreserveMethod answers with a redirect that keeps the PUT method, so the
			// client repeats the same verb to the token endpoint. The callback link points back to
			// this route with the same id. The memory key lets that endpoint find the pending
			// token request.
			return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?" +
				$"callbackLink=/api/v0/dataset/calendar/{id}&" +
				$"memoryKey={ex.MemoryKey}");
		}
	}

	/// <summary>
	/// Endpoint allows to delete calendar.
	/// </summary>
	/// <param name="id">Calendar's id.</param>
	/// <returns>If success - redirects to the DataSet deletion, otherwise some ErrorResponses.</returns>
	/// <response code="307">When no errors.</response>
	/// <response code="400">When the specified DataSet is not a calendar.</response>
	[HttpDelete("dataset/calendar/{id}")]
	[ProducesResponseType(307)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	public async Task<IActionResult> DeleteCalendarAsync([FromRoute] int id)
	{
		var dataSet = await _db.DataSets
			.SingleOrDefaultAsync(f => f.Id == id);

		// Only a found dataset of another type is rejected here. When no dataset has this id, the
		// property pattern fails on null, so the request still goes on to the redirect and the
		// delete action reports the missing record.
		if (dataSet is {Type: not DataSetType.Calendar})
		{
			await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", dataSet.Name, id, nameof(LoggableEventStatusTypes.Failed), "The specified DataSet is not a calendar");
			return new JsonResult(new ErrorResponse(_localizer["DataSetIsNotCalendar"].ToString(), null)) { StatusCode = StatusCodes.Status400BadRequest };
		}

		// The redirect keeps the DELETE method, so the client repeats the same verb against
		// DeleteDataSet. The calendar check above is the only thing this action adds on top of the
		// ordinary dataset deletion.
		return RedirectToActionPreserveMethod(nameof(DeleteDataSet), routeValues: new { id });
	}

	/// <summary>
	/// Endpoint allows to duplicate existing dataset.
	/// </summary>
	/// <returns>Result of operation</returns>
	/// <response code="200">Success</response>
	/// <response code="403">Forbidden</response>
	/// <response code="404">Not found</response>
	/// <response code="400">Bad request</response>
	[HttpPost("dataset/{id:int}/duplicate")]
	[ProducesResponseType(200)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	public async Task<IActionResult> DuplicateDataSet([FromRoute] int id, [FromBody] DuplicateDataSetRequest input = null)
	{
		// Fields are loaded in Id order so the copy is built from them in a stable order. Source,
		// parameters and transformations are included because the duplicate needs them in memory.
		var dataSet = await _db.DataSets
			.Include(x => x.DataSource)
			.Include(x => x.Parameters)
			.Include(x => x.DataSetTransformations)
			.Include(d => d.Fields.OrderBy(y => y.Id))
			.SingleOrDefaultAsync(f => f.Id == id);

		if (dataSet == null)
		{
			await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", null, id, nameof(LoggableEventStatusTypes.Failed), "DataSet is not found");
			return new JsonResult(new ErrorResponse(_localizerShared["DataSetIsNotFound"].ToString(), null)) { StatusCode = StatusCodes.Status404NotFound };
		}

		// The access check runs only after the existence check. That way a missing id gives 404,
		// while a dataset the caller may not copy gives 403.
		if (!await _accessCheckerFacade.CheckAsync(dataSet, AllowOperationType.Duplicate))
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
		}

		DataSet duplicateDataSet;
		try
		{
			duplicateDataSet = await _dataSetsService.DuplicateDataSetAsync(dataSet, await _usersService.GetCurrentUserIdAsync());
		}
		catch (SubDatasetNodeNotExistException)
		{
			return ResponseHelper.ErrorResponse(_localizer["SubDatasetNodeNotFound"], StatusCodes.Status400BadRequest);
		}
		catch (Exception ex)
		{
			return ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
		}

		// The body is optional. Without it, the copy is created but not bound to any application.
		if (input != null)
		{
			await _dataSetsService.BindDataSetToApplication(input.ApplicationId, duplicateDataSet);
			// This call reads ApplicationId.Value, so a body whose ApplicationId is null throws
			// here. By that point the binding call above has already been made.
			await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId.Value); 
		}
		

		return Ok(new SuccessResponse(_localizer["DataSetWasDuplicatedSuccessfully"].ToString(), duplicateDataSet.Id));
	}



	/// <summary>
	/// Get min and max date for connected etl-set field.
	/// </summary>
	/// <param name="fieldId">Etl-set field's id.</param>
	/// <response code="200">If no errors. Returns DateLimitsViewModel object.</response>
	/// <response code="400">If the field is not of a date type.</response>
	/// <response code="403">If access is denied.</response>
	/// <response code="404">If the field was not found.</response>
	[HttpGet("etl-set-check-date-limits")]
	[ProducesResponseType(typeof(DateLimitsViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	public async Task<IActionResult> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken)
	{

		var field = await _db.DataSetFields
			.Include(f => f.DataSet)
			.SingleOrDefaultAsync(f => f.Id == fieldId, cToken);

		// The lookup uses SingleOrDefault, so it throws if more than one field shares the id. A
		// missing field gives 404 with the requested id filled into the message.
		if (field == null)
		{
			return new JsonResult(new
						ErrorResponse(
							_localizerShared["WrongId", fieldId].ToString())
						)
			{ StatusCode = StatusCodes.Status404NotFound };
		}

		// Only Date and DateTime fields have a range to report. Every other data type is rejected
		// before any access check or data query.
		if (field.DataType is not (DataSetFieldDataType.Date or DataSetFieldDataType.DateTime))
		{
			return new JsonResult(new
						ErrorResponse(
							_localizerShared["WrongType", field.DataType].ToString())
						)
			{ StatusCode = StatusCodes.Status400BadRequest };
		}

		// Read access is checked on the field's owning dataset, not on the field itself. This
		// relies on DataSet being included in the query above.
		if (!await _resourceService.IsResourceAccessible(User, ResourceType.DataSet, field.DataSet.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken))
		{
			return new JsonResult(new
						ErrorResponse(
							_localizerShared["AccessDenied"].ToString())
						)
			{ StatusCode = StatusCodes.Status403Forbidden };
		}

		var result = await _dataSetsService.GetDateLimitsForFieldAsync(fieldId, cToken);

		return Ok(result);
	}


	/// <summary>
	/// Endpoint delete etl-sets.
	/// </summary>
	/// <param name="deleteModel">Etl-set ids for remove.</param>
	/// <param name="cancellationToken">Response cancellation token.</param>
	/// <returns>Task.</returns>
	/// <response code="200">Success.</response>
	/// <response code="400">Bad request.</response>
	/// <response code="403">Forbidden.</response>
	/// <response code="404">Not found.</response>
	[HttpPost("datasets/delete")]
	[ProducesResponseType(typeof(SuccessResponse), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	public async Task<IActionResult> BulkDeleteDataSetsAsync([FromBody] BulkDeleteDataSetsRequest deleteModel, CancellationToken cancellationToken = default)
	{
		// The true flag is passed for every request from this endpoint. ResponseHelper maps the
		// service result to the HTTP response, and the success text is used only when the deletion
		// succeeds.
		var result = await _dataSetsService.BulkDeleteDataSetsAsync(deleteModel.DataSetIds, true, cancellationToken);

		return ResponseHelper.CreateResponse(result, _localizer["AllDataSetsWasDeletedSuccessfully"]);
	}


	/// <summary>
	/// Endpoint allows to get data sources paginator which are not bound or bound with given dataset
	/// </summary>
	/// <param name="id">Id of dataset which is binded with found data sources</param>
	/// <param name="input">Inputs for DataSource paginator</param>
	/// <returns>Current datasource</returns>
	/// <response code="200">Success</response>
	/// <response code="400">Bad request</response>
	[HttpPost("dataset/{id:int}/modifiable-sources")]
	[ProducesResponseType(typeof(SuccessResponse), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	public async Task<IActionResult> GetModifiableDataSourcesPaginator([FromRoute] int id, [FromBody] DataSourcePageRequest input)
	{
		// The id selects which bound data sources are listed alongside the unbound ones. Paging
		// and filtering are taken from the request body.
		return ResponseHelper.CreateResponse(await _dataSourceService.GetModifiableDataSourceAsync(input, id));
	}
}
