/*
 * Serves the admin panel's application endpoints under api/v0/admin: paged listing, export,
 * metadata edit, single lookup, bulk publish, duplicate, move and delete, and import. Most actions
 * get the caller's id from UsersService, hand the work to ApplicationManagerService, and turn the
 * returned StatusOperation into an HTTP response with a localized message. The older actions throw
 * ArgumentOutOfRangeException on an unmatched status, while the duplicate, options, preview and
 * new import actions return a response instead. Export has two paths: one builds and returns a zip
 * in the same request, the other passes options to a selected archive exporter. For import,
 * import-preview saves an uploaded .zip to a temp folder and reads it, and the import actions take
 * a file name or a request model.
 */
using System.Net;
using Hangfire;
using Hangfire.States;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services;
using ZaldeTec.Database.Models;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Контроллер для страницы администратора.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json", "multipart/form-data")]
[Produces("application/json")]
[Tags("Admin Application API")]
[ApiController]
public sealed class AdminApplicationPageApiController : ControllerBase
{
	/// <summary>
	/// Main service behind almost every action, including listing, export data, publishing, bulk
	/// operations, duplication and import. Access checks run inside it, except for export/start.
	/// </summary>
	private readonly ApplicationManagerService _applicationManagerService;

	/// <summary>
	/// Localizer for the ApplicationsApiController resource. Keys such as "FileIsNotFound",
	/// "WrongExtension" and "ImportCompletedSuccessfully" are read from here, not from the shared
	/// resource.
	/// </summary>
	private readonly IStringLocalizer<ApplicationsApiController> _localizer;

	private readonly IStringLocalizer<SharedResource> _localizerShared;

	/// <summary>
	/// Used only by export/start, for its "SuccessStart" message.
	/// </summary>
	private readonly IStringLocalizer<ExportApiController> _localizerExport;

	private readonly UsersService _usersService;

	/// <summary>
	/// Builds the export zip, reads an export view model from a stored file name, and saves
	/// uploaded form files to a temp folder.
	/// </summary>
	private readonly IFilesService _filesService;

	/// <summary>
	/// Picks an archive exporter by ProcessType. It is read only through the
	/// ApplicationDataToArchiveFileExporter property below.
	/// </summary>
	private readonly ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType> _selectionStrategyApplicationDataToArchiveFileExporter;

	/// <summary>
	/// Used only by export/start, which checks admin access itself before loading anything.
	/// </summary>
	private readonly IAdminAccessRelationshipsService _adminAccessService;

	/// <summary>
	/// Used only by export/start to load the requested applications before the export options are
	/// built.
	/// </summary>
	private readonly IApplicationRepository _appRepo;

	/// <summary>
	/// Written to only in the default branch of DuplicateApplicationAsync, when the service returns
	/// a status that branch does not handle.
	/// </summary>
	private readonly ILogger<AdminApplicationPageApiController> _logger;

	/// <summary>
	/// .ctor.
	/// </summary>
	public AdminApplicationPageApiController(ApplicationManagerService applicationManagerService, IStringLocalizer<ApplicationsApiController> applicationsApiLocalizer, IStringLocalizer<SharedResource> localizerShared, IStringLocalizer<ExportApiController> localizerExport, UsersService usersService, IFilesService filesService, ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType> selectionStrategyApplicationDataToArchiveFileExporter, IAdminAccessRelationshipsService accessService, IApplicationRepository appRepo, ILogger<AdminApplicationPageApiController> logger)
	{
		// Every dependency comes from dependency injection and is stored as given. Nothing is
		// checked for null here.
		_applicationManagerService = applicationManagerService;
		_localizer = applicationsApiLocalizer;
		_localizerShared = localizerShared;
		_localizerExport = localizerExport;
		_usersService = usersService;
		_filesService = filesService;
		_selectionStrategyApplicationDataToArchiveFileExporter = selectionStrategyApplicationDataToArchiveFileExporter;
		_adminAccessService = accessService;
		_appRepo = appRepo;
		_logger = logger;
	}

	/// <summary>
	/// Получение всех приложений для панели администратора.
	/// </summary>
	/// <param name="request"><see cref="ApplicationPageRequest"/>.</param>
	/// <param name="cancellationToken">Токен для отмены запроса.</param>
	/// <returns><see cref="IActionResult"/>.</returns>
	[HttpPost("admin/applications")]
	[ProducesResponseType(typeof(PagedList<AdminPageApplicationViewModel>), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetPagedAllApplicationsAsync([FromBody] ApplicationPageRequest request, CancellationToken cancellationToken = default)
	{
		// Access checks and paging both happen inside the service. The controller only maps the
		// page it gets back.
		IOperationResult<PagedList<AdminPageApplicationDto>> applicationsResult = await _applicationManagerService.GetPagedAllApplicationsAsync(request, cancellationToken);

		// On success TotalCount is passed through unchanged and only Data is mapped to view
		// models. An Exception status becomes a 400 with the exception's message, and any other
		// status throws.
		return applicationsResult.Status switch
		{
			StatusOperation.Success => Ok(new PagedList<AdminPageApplicationViewModel>
			{
				TotalCount = applicationsResult.Result.TotalCount,
				Data = ApplicationMapper.MapToAdminPageApplicationViewModels(applicationsResult.Result.Data).ToList()
			}),
			StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString()),
			StatusOperation.Exception => BadRequest(new ErrorResponse(applicationsResult.Exception.Message)),
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	/// <summary>
	/// Получение .zip с .xml с выбранными приложениями.
	/// </summary>
	/// <param name="exportModel">Модель экспортируемых приложений.</param>
	[HttpPost("admin/applications/export")]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[CommunityAccess]
	[AccessesDescription(ResourceType.Application, [AllowOperationType.Export])]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> ExportApplicationsAsync([FromBody] AdminApplicationExportViewModel exportModel)
	{
		// This overload passes no cancellation token. The service call below also gets none.
		string userId = await _usersService.GetCurrentUserIdAsync();
		IOperationResult<(ApplicationsExportViewModel, List<string>)> result;
		try
		{
			// isAdminApi, AdminPageType.Applications, AllowOperationType.Update and the user id
			// let the service do the admin access check itself.
			result = await _applicationManagerService
				.GetApplicationsExportDataAsync(exportModel.AppIds, exportModel.NeedDataSourceExport, exportModel.ExportSecurityRules, isAdminApi: true, pageType: AdminPageType.Applications, operationType: AllowOperationType.Update, userId: userId);
		}
		catch (ApplicationNotFoundException)
		{
			// Only ApplicationNotFoundException is turned into a 404 here. Any other exception
			// from the service propagates unchanged.
			return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
		}

		switch (result.Status)
		{
			case StatusOperation.Success:
				// Item1 is the view model with the exported applications, and Item2 holds the
				// names GetZip uses for the files inside the archive.
				ApplicationsExportViewModel exportedApplicationViewModel = result.Result.Item1;
				List<string> namesExportFiles = result.Result.Item2;
				byte[] zipFile = await _filesService.GetZip(exportedApplicationViewModel, namesExportFiles);
				// The download name is always ExportApplication.zip, whatever applications were
				// chosen.
				return File(zipFile, "application/zip", $"ExportApplication.zip");

			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Запуск экспорта архива .zip с экспортируемыми приложениями (в xml) и данными (в дамперах).
	/// </summary>
	[HttpPost("admin/applications/export/start")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> ExportApplicationsAsync([FromBody] AdminApplicationExportViewModel exportModel, CancellationToken cToken)
	{
		// This overload is kept apart from the one above by its route and its CancellationToken
		// parameter. Here the token is passed to every call that accepts one.
		string userId = await _usersService.GetCurrentUserIdAsync(cToken);

		// The access check runs before the repository lookup, so a denied caller causes no
		// application reads. No status code is given, so the helper's default is used.
		if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId))
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
		}

		List<Database.Entities.Application> allApps;

		try
		{
			// Loading the entities first lets a missing id surface as
			// ApplicationNotFoundException. That exception becomes a 404 before the export starts.
			allApps = await _appRepo.GetAppsAsync(exportModel.AppIds, true, cToken);
		}
		catch (ApplicationNotFoundException ex)
		{
			return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
		}

		// appIds is built from the loaded entities, not copied from the request, so the exporter
		// only gets ids the repository returned.
		ApplicationsDataExportOptionsDto options = new ApplicationsDataExportOptionsDto(
			userId: userId,
			appIds: allApps.Select(a => a.Id).ToArray(),
			needDataSource: exportModel.NeedDataSourceExport,
			exportSecurityRules: exportModel.ExportSecurityRules,
			isAdmin: true,
			adminPageType: AdminPageType.Applications,
			operationType: AllowOperationType.Update
			);
		// Records the server host name and the client's remote IP. With no remote address, the IP
		// is null instead of throwing.
		ExportEnvironmentDto exportEnvironmentDto = new ExportEnvironmentDto(Dns.GetHostName(),
			HttpContext.Connection.RemoteIpAddress?.ToString());
		// Uses the exporter resolved for ProcessType.Ordinary and passes the cancellation token on
		// to it.
		var result = await ApplicationDataToArchiveFileExporter.ExportAsync(options, exportEnvironmentDto, cToken);

		// CreateResponse builds the reply from the exporter's result, with the "SuccessStart" text
		// used as the success message.
		return ResponseHelper.CreateResponse(result, _localizerExport["SuccessStart"]);
	}

	/// <summary>
	/// Редактирование параметров приложения в панели администратора.
	/// </summary>
	/// <param name="applicationViewModel">Готовая модель приложения который пришел от клиента.</param>
	/// <param name="id">ID приложения. Пример: 3768acdf-2ec5-4c30-bde5-e75ac451e0fc.</param>
	/// <returns><see cref="IActionResult"/>.</returns>
	[HttpPut("admin/applications/{id}")]
	[ProducesResponseType(typeof(SuccessWithDataResponse<ApplicationInfoExportViewModel>), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[CommunityAccess]
	[AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> UpdateApplicationMetadataAsync([FromBody] ApplicationViewModel applicationViewModel, [FromRoute] Guid id)
	{
		// The user id is needed twice: once for the update and once to build the response view
		// model.
		string userId = await _usersService.GetCurrentUserIdAsync();
		// The service applies the view model to application id and returns the updated entity, or
		// NotFound or AccessDenied.
		IOperationResult<Database.Entities.Application> applicationResult = await _applicationManagerService.UpdateApplicationMetadataAsync(userId, id, applicationViewModel);
		switch (applicationResult.Status)
		{
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			case StatusOperation.Success:
				// A second service call, on success only, turns the updated entity into the info
				// model returned under the "Application" key.
				ApplicationInfoExportViewModel applicationInfo = await _applicationManagerService.CreateApplicationInfoViewModel(userId, applicationResult.Result);
				return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(_localizer["ApplicationWasEditedSuccessfully"].ToString(), "Application", applicationInfo));

			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Получение приложения по ID в панели администратора.
	/// </summary>
	/// <param name="id">ID приложения.</param>
	/// <returns><see cref="IActionResult"/>.</returns>
	[HttpGet("admin/applications/{id}")]
	[ProducesResponseType(typeof(AdminApplicationRelatedViewModel), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetApplicationAsync([FromRoute] Guid id)
	{

		// No user id or cancellation token is passed. Any access decision is made inside the
		// service.
		IOperationResult<AdminApplicationRelatedDto> operationResult = await _applicationManagerService.GetApplicationRelatedAsync(id);
		switch (operationResult.Status)
		{
			case StatusOperation.Success:
				return Ok(operationResult.Result.MapToAdminApplicationRelatedViewModel());
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			case StatusOperation.NotFound:
				// The not-found text comes from the applications localizer, while most other
				// actions read "ApplicationIsNotFound" from the shared resource.
				return ResponseHelper.ErrorResponse(_localizer["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Массовая публикация приложений.
	/// </summary>
	/// <param name="request">Модель запроса.</param>
	[HttpPost("admin/applications/publish")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[CommunityAccess]
	[AccessesDescription(ResourceType.Application, [AllowOperationType.Publish])]
	[AccessesDescription(ResourceType.Directory, AllowOperationType.Publish)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> PublishApplicationsAsync(
		[FromBody] BulkPublishApplicationsViewModel request)
	{
		// The caller's id is passed first so the service can check publish rights on both the
		// applications and the directories.
		string currentUserId = await _usersService.GetCurrentUserIdAsync();
		// Passes the application ids, the directory ids, the Override flag and a trailing true, in
		// that order.
		var publishResult =
			await _applicationManagerService.PublishApplicationsAsync(
				currentUserId,
				request.ApplicationIds,
				request.DirectoryIds,
				request.Override, true);
		switch (publishResult.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasPublishedSuccessfully"].ToString());
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());

			// An Exception status is handled only when it carries
			// InvalidOperationForApplicationUsedNewQbException. That case becomes a 422 whose text
			// comes from GetMessageOrDefault with the applications localizer.
			case StatusOperation.Exception
				when publishResult.Exception is InvalidOperationForApplicationUsedNewQbException exception:
				
				return ResponseHelper.ErrorResponse(exception.GetMessageOrDefault(_localizer),
					statusCode: 422);
		}
		// Reached for any other exception type or unmatched status, because the switch has no
		// default.
		throw new ArgumentOutOfRangeException();
	}

	/// <summary>
	/// Массовое дублирование приложений.
	/// </summary>
	/// <param name="request">Модель запроса.</param>
	[Obsolete("Массовое дублирование приложений не поддерживается")]
	[HttpPost("admin/applications/duplicate")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> BulkDuplicateApplicationsAsync([FromBody] BulkDuplicateApplicationsViewModel request)
	{
		// Passes the application ids, the target user ids and a trailing true. No caller id is
		// given, so any access rule lives in the service.
		IOperationResult result = await _applicationManagerService.BulkDuplicateApplicationsAsync(request.ApplicationIds, request.UserIds, true);
		switch (result.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasDuplicatedSuccessfully"].ToString());
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Массовое перемещение приложений.
	/// </summary>
	/// <param name="request">Модель запроса.</param>
	[HttpPost("admin/applications/move")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.ExpectationFailed)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> BulkMoveApplicationsAsync([FromBody] BulkMoveApplicationsViewModel request)
	{
		// Only the application ids and one destination directory id are sent. A single
		// DestDirectoryId applies to every application in the request.
		IOperationResult result = await _applicationManagerService.BulkMoveApplicationsAsync(request.ApplicationIds, request.DestDirectoryId);
		switch (result.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasMovedSuccessfully"].ToString());
			case StatusOperation.AccessDenied:
				// Interpolating result.Exception puts its ToString() output after the localized
				// prefix. When Exception is null, nothing follows the prefix.
				return ResponseHelper.ErrorResponse($"{_localizerShared["AccessDenied"]} {result.Exception}", 
					StatusCodes.Status403Forbidden);
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse($"{_localizerShared["NotFound"]} {result.Exception}", 
					StatusCodes.Status404NotFound);
			// The only action here that maps an Exception status to a 500. The body is the
			// exception's ToString() text with no localized prefix.
			case StatusOperation.Exception:
				return ResponseHelper.ErrorResponse($"{result.Exception}", 
					StatusCodes.Status500InternalServerError);
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Массовое удаление приложений.
	/// </summary>
	/// <param name="request">Модель запроса.</param>
	[HttpPost("admin/applications/delete")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> BulkDeleteApplicationsAsync([FromBody] BulkDeleteApplicationsViewModel request)
	{
		// Only ids are passed. Access and existence checks happen in the service and come back as
		// AccessDenied or NotFound.
		IOperationResult result = await _applicationManagerService.BulkDeleteApplicationsAsync(request.ApplicationIds);
		switch (result.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasDeletedSuccessfully"].ToString());
			case StatusOperation.NotFound:
				return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Собрать заархивированный файл из пришедших .xml с приложениями
	/// (после окончания процессов сохраняет .zip файл с данными на сервере).
	/// и осуществить импорт приложений.
	/// </summary>
	/// <param name="importModel">Модель импортируемых приложений.</param>
	/// <param name="cToken">Токен для отмены запроса.</param>
	[HttpPost("admin/applications/import")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	[Obsolete("Новый api для импорта ImportApplicationAsync")]
	public async Task<IActionResult> ImportApplicationsAsync(
		[FromBody] ApplicationImportViewModel importModel, CancellationToken cToken = default)
	{
		// Declared outside the try so the parsed result stays usable after the try block ends.
		OperationResult<ApplicationsExportViewModel> getApplicationsExportViewModelResult;
		try
		{
			// Reads the export view model from a file already stored under the given name, such as
			// one saved earlier by import-preview.
			getApplicationsExportViewModelResult =
				await _filesService.GetApplicationExportViewAsync(importModel.FileName);
			switch (getApplicationsExportViewModelResult.Status)
			{
				case StatusOperation.Success:
					break;
				case StatusOperation.NotFound:
					return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
				default:
					// For any status other than Success or NotFound, the carried exception is
					// rethrown. If there is none, a bare Exception is thrown. Either way the catch
					// below turns it into a 400 with that exception's message.
					if (getApplicationsExportViewModelResult.Exception is not null)
					{
						throw getApplicationsExportViewModelResult.Exception!;
					}
					
					throw new Exception();
			}
		}
		catch (Exception e)
		{
			return BadRequest(new ErrorResponse(e.Message));
		}
		// This call sits outside the try, so an exception thrown by the import service is not
		// turned into a 400 here. Only an Exception status is.
		var importResult = await _applicationManagerService
			.ImportApplicationsAsync(importModel.Applications,
				getApplicationsExportViewModelResult.Result, importModel.NeedDataSourceExport,
				importModel.ExportSecurityRules, importModel.FileName, AdminPageType.Applications,AllowOperationType.Update, cToken);
		
		switch (importResult.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizer["ImportCompletedSuccessfully"].ToString());
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			case StatusOperation.Exception:
				// An Exception status is answered with that exception's message as a 400.
				return ResponseHelper.ErrorResponse(importResult.Exception.Message, (int)HttpStatusCode.BadRequest);
			default:
				throw new ArgumentOutOfRangeException();
		}
	}
	
	/// <summary>
	/// Resolved on every access rather than cached in the constructor. This controller only ever
	/// asks for ProcessType.Ordinary (the export runs within the admin's request).
	/// </summary>
	private IApplicationsDataToArchiveFileExporter ApplicationDataToArchiveFileExporter => 
		_selectionStrategyApplicationDataToArchiveFileExporter.Get(ProcessType.Ordinary);

	/// <summary>
	/// Дублирование приложения (xml, датасорс) в панели во вкладке Реестр приложений.
	/// </summary>
	/// <param name="model">Модель</param>
	/// <returns>Http статус операции</returns>
	[HttpPost("admin/application/duplicate")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> DuplicateApplicationAsync(
		[FromBody] AdminDuplicatingApplicationViewModel model, CancellationToken cToken = default)
	{
		// The caller's id is awaited inline and passed next to the model, which carries the
		// application to duplicate.
		var result = await _applicationManagerService.AdminPageDuplicateApplicationAsync(model, await _usersService.GetCurrentUserIdAsync(cToken), cToken);

		switch (result.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(
					_localizer["ApplicationDuplicateSuccessfully"], result.Value.ExternalId);
			case StatusOperation.AccessDenied:
				return ResponseHelper.AccessDeniedResponse(_localizerShared);
			case StatusOperation.NotFound:
				// NotFound and Exception pass the service's own Message through instead of a
				// localized text.
				return ResponseHelper.NotFoundResponse(result.Message);
			case StatusOperation.Exception:
				return ResponseHelper.ServerErrorResponse(result.Message);
			default:
				// An unmatched status is logged under the service method's name and answered with
				// a generic unexpected-error response, so this action never throws
				// ArgumentOutOfRangeException.
				_logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status, "AdminPageDuplicateApplicationAsync"));
				return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
		}
	}

	/// <summary>
	/// Получить настройки паблика для дублирования - наличие дашборда, шаблонов отчетов и датасета.
	/// </summary>
	/// <param name="applicationId">Идентификатор приложения</param>
	/// <param name="userId">Идентификатор пользователя</param>
	/// <param name="cToken">Токен отмены</param>
	/// <returns>Модель настроек</returns>
	[HttpGet("admin/application/duplicate/options")]
	[ProducesResponseType(typeof(DuplicateApplicationOptionsResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetDuplicateOptionsAsync([FromQuery] Guid applicationId,
		[FromQuery]string userId, CancellationToken cToken = default)
	{
		// The caller's id from the token is passed separately from the query's userId, which goes
		// into the model. The two can differ.
		string currentUser = await _usersService.GetCurrentUserIdAsync(cToken);
		AdminDuplicatingApplicationViewModel model = new()
		{
			ApplicationId = applicationId,
			UserId = userId,
		};
		// Reuses the duplication model so the options lookup sees the same application and user
		// pair the duplicate action would get.
		var result = await _applicationManagerService.GetAdminPageDuplicateApplicationsOptionsAsync(model, currentUser, cToken);

		// On success only DuplicateDatasets is copied into the response. AccessDenied reads its
		// text from the applications localizer, and any unmatched status becomes a 400 built from
		// an ArgumentOutOfRangeException named "Status".
		return result.Status switch
		{
			StatusOperation.Success => ResponseHelper.CreateResponse(
				OperationResult.Success(new DuplicateApplicationOptionsResponse(result.Result.DuplicateDatasets))),
			StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
				_localizer["AccessDenied"].ToString()),
			StatusOperation.NotFound => ResponseHelper.ErrorResponse(
				_localizerShared["ApplicationIsNotFound"].ToString(),
				StatusCodes.Status404NotFound),
			StatusOperation.Exception => ResponseHelper.ErrorResponse(result.Exception!.Message,
				(int)HttpStatusCode.BadRequest),
			_ => ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException(nameof(result.Status)).Message,
				(int)HttpStatusCode.BadRequest)
		};
	}
	
	/// <summary>
	/// Производит предпросмотр файла экспорта приложения.
	/// </summary>
	/// <param name="file">Файл</param>
	/// <param name="cToken">Токен отмены.</param>
	/// <returns>Модель предпросмотра экспорта приложения</returns>
	[HttpPost("admin/application/import-preview")]
	[Consumes("multipart/form-data")]
	[ProducesResponseType(typeof(ApplicationImportPreviewResponseModel), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> ImportPreviewAsync(
		IFormFile? file, CancellationToken cToken = default)
	{
		// A missing upload is answered with 404 and "FileIsNotFound", not with 400.
		if (file is null)
		{
			return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
		}
		// The extension check is exact and case-sensitive. "apps.zip" and "apps.tar.zip" pass
		// because both end in ".zip", while "apps.ZIP" is rejected with 400.
		if (Path.GetExtension(file.FileName) != ".zip")
		{
			return BadRequest(new ErrorResponse(_localizer["WrongExtension"].ToString()));
		}

		// The upload must be saved before it can be read, because GetApplicationExportViewAsync
		// works from a stored file name, not from the stream.
		var saveFileResult = await _filesService.SaveFormFileToTempFolder(file);
		if (saveFileResult.Status != StatusOperation.Success)
		{
			// Any status other than Success from the save is handed to CreateNotSuccessResponse,
			// which picks the reply.
			return ResponseHelper.CreateNotSuccessResponse(saveFileResult);
		}

		// The saved file's name is the one key used below, both to read the export view and to
		// build the preview.
		string fileName = saveFileResult.Result;
		OperationResult<ApplicationsExportViewModel> getApplicationsExportViewModelResult;
		IOperationResult<ApplicationImportPreviewResponseModel> previewResult;
		try
		{
			// Same read-and-rethrow pattern as the older import: every failure inside this try
			// ends as a 400 carrying the exception's message.
			getApplicationsExportViewModelResult =
				await _filesService.GetApplicationExportViewAsync(fileName);
			switch (getApplicationsExportViewModelResult.Status)
			{
				case StatusOperation.Success:
					break;
				case StatusOperation.NotFound:
					return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
				default:
					if (getApplicationsExportViewModelResult.Exception is not null)
					{
						throw getApplicationsExportViewModelResult.Exception!;
					}
					
					throw new Exception();
			}
		}
		catch (Exception e)
		{
			return BadRequest(new ErrorResponse(e.Message));
		}

		// The file name goes along with the parsed view model so the service can still refer to
		// the saved archive.
		previewResult = await _applicationManagerService.ImportPreviewAsync(
			fileName, getApplicationsExportViewModelResult.Result, cToken);
		switch (previewResult.Status)
		{
			case StatusOperation.Success:
				return Ok(previewResult.Result);
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(
					_localizerShared["AccessDenied"].ToString(),
					StatusCodes.Status403Forbidden);
			case StatusOperation.Exception:
				return ResponseHelper.ErrorResponse(
					previewResult.Exception!.Message, (int)HttpStatusCode.BadRequest);
			// An unmatched status is answered with 400, not thrown.
			default:
				return ResponseHelper.ErrorResponse(
					new ArgumentOutOfRangeException(nameof(previewResult.Status)).Message,
					(int)HttpStatusCode.BadRequest);
		}
	}
	
	/// <summary>
	/// Производит импорт приложения.
	/// </summary>
	/// <param name="importModel">Модель для запроса</param>
	/// <param name="cToken">Токен отмены.</param>
	/// <returns>Ответ импорта</returns>
	[HttpPost("admin/application/import")]
	[ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
	[ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> ImportApplicationAsync(
		[FromBody] ApplicationImportRequestModel importModel, CancellationToken cToken = default)
	{
		// One service call checks and imports. The controller only shapes the result.
		var importResult = await _applicationManagerService.ImportApplicationCheckerAsync(importModel, cToken);
		switch (importResult.Status)
		{
			case StatusOperation.Success:
				return ResponseHelper.SuccessResponse(_localizer["ImportCompletedSuccessfully"].ToString());
			case StatusOperation.AccessDenied:
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString());
			case StatusOperation.Exception:
				// The list of exceptions, when present and non-empty, takes priority over the
				// single Exception.
				// Several collected errors come as the inner exceptions of an AggregateException.
				var exceptions = (importResult.Exception as AggregateException)?.InnerExceptions;
				// When the exception is not an AggregateException, exceptions is null. Comparing
				// the resulting null count with 0 gives false, so control falls through to the
				// single message.
				if (exceptions?.Count() > 0)
				{
					// Returns every inner exception's message in one 400 response, so the client
					// sees all collected errors at once.
					return ResponseHelper.ErrorResponse(exceptions.Select(e => e.Message),
						(int)HttpStatusCode.BadRequest);
				}
				// If Exception is null, a null message is passed to ErrorResponse.
				return ResponseHelper.ErrorResponse(importResult.Exception?.Message,
					(int)HttpStatusCode.BadRequest);
			default:
				// An unmatched status is answered with 400 carrying the default
				// ArgumentOutOfRangeException message.
				return ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException().Message,
					(int)HttpStatusCode.BadRequest);
		}
	}
}
