/*
 * Exposes the licence endpoints under api/v0: uploading licence files, reading licence
 * configuration, usage, statistics and details, and allocating or collecting licences for users.
 * Both upload actions read the first multipart file and pass it to
 * LicensesService.UploadLicenseAsync. They then save the licences that succeeded and build a
 * success text and a changed-parameter list from the per-type counts. GetErrorString decides
 * whether the outcome counts as failed, and PrepareErrorResponse picks the localized message for a
 * failed upload. Most actions check page permissions through the access service before calling
 * LicensesService, and uploads and collections also write security audit records.
 */
using System.Net;
using System.Text;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.UserAuth;
using ZaldeTec.Swagger.Attributes.ApiType;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.License;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Core.Operations;
using ZaldeTec.SerializationTypes.Enums;
using QLicenseCore;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// The [action] token in the route is replaced by each method's ActionName, so uploads are served
/// at api/v0/license-upload, the UID lookup at api/v0/license-uid, and so on.
/// </summary>
[ApiController]
[Route("api/v0/[action]")]
[ProducesAttribute("application/json", new string[]{})]
[ConsumesAttribute("application/json", new[]{"multipart/form-data"})]
[Tags("User ProcessedLicenses API")]
public sealed class UserLicensesApiController: ControllerBase
{
	// Queried directly to check for an existing active admin licence and to read the licence
	// configuration row.
	private readonly ZaldeTecDatabaseContext _db;
	private readonly UsersService _usersService;
	private readonly LicensesService _licensesService;
	private readonly IAuditService _auditService;
	private readonly IStringLocalizer<UserLicensesApiController> _localizer;
	private readonly IStringLocalizer<SharedResource> _localizerShared;

	private readonly IAdminAccessRelationshipsService _accessService;
	private readonly IMemoryCache _memoryCache;
	private readonly IMapper _mapper;


	public UserLicensesApiController(
		ZaldeTecDatabaseContext db,
		UsersService usersService,
		LicensesService licensesService,
		IAuditService auditService,
		IStringLocalizer<UserLicensesApiController> localizer,
		IStringLocalizer<SharedResource> localizerShared,
		IAdminAccessRelationshipsService accessService,
		IMemoryCache memoryCache,
		IMapper mapper)
	{
		_db = db;
		_usersService = usersService;
		_licensesService = licensesService;
		_auditService = auditService;
		_localizer = localizer;
		_localizerShared = localizerShared;
		_accessService = accessService;
		_memoryCache = memoryCache;
		_mapper = mapper;
	}

	[AcceptVerbs("Post")]
	[ActionName("license-upload")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[ProducesResponseType(typeof(LicenseUploadResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(LicenseUploadResponse), StatusCodes.Status400BadRequest)]
	[ProducesResponseType(typeof(LicenseUploadResponse), StatusCodes.Status403Forbidden)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> UploadUserLicenseAsync(
		CancellationToken cToken)
	{
		// Uploading requires Create on the licences page, and a denial is written
		// to the security audit log before the 403 is returned.
		var canOverride = await _accessService.IsMethodAccessible(AdminPageType.Licenses, AllowOperationType.Create);
		if (!canOverride)
		{
			await _auditService.AddSecurityAuditRecordAsync(
				SecurityLoggableAction.LicenceUploaded,
				ImportanceLevel.Error,
				nameof(UserLicense),
				operationObjectName: null,
				operationObjectAddress: null,
				changedParametersData: null,
				operationResult: "Failed",
				message: "AccessDenied"
			);
			return StatusCode(StatusCodes.Status403Forbidden, new LicenseUploadResponse(0, _localizerShared["AccessDenied"]));
		}
		var licenseFile = Request.Form.Files.FirstOrDefault();
		if (licenseFile == null)
		{
			await _auditService.AddSecurityAuditRecordAsync(
				SecurityLoggableAction.LicenceUploaded,
				ImportanceLevel.Error,
				nameof(UserLicense),
				operationObjectName: null,
				operationObjectAddress: null,
				changedParametersData: null,
				operationResult: "Failed",
				message: "File is not found"
			);
			return BadRequest(new LicenseUploadResponse(0, _localizer["LicenseFileIsNotFound"]));
		}

		// The second argument is false here and true in UploadFirstLicenseAsync; everything else
		// about the call is the same.
		var operationUpload = await _licensesService.UploadLicenseAsync(licenseFile, false, cToken);
		var uploadResult = operationUpload.Result;
		var isUploadFailed = operationUpload.Status == StatusOperation.Exception;
		// Falls back to 0 when the service returned no result, so error responses still carry a
		// numeric total.
		var total = uploadResult?.Total ?? 0;

		// On an Exception status the same exception message is written to the audit log and
		// returned in the 400 body.
		if (isUploadFailed)
		{
			var errMsg = operationUpload.Exception.Message;
			await _auditService.AddSecurityAuditRecordAsync(
				SecurityLoggableAction.LicenceUploaded,
				ImportanceLevel.Error,
				nameof(UserLicense),
				operationObjectName: null,
				operationObjectAddress: null,
				changedParametersData: null,
				operationResult: "Failed",
				message: errMsg
			);
			return BadRequest(new LicenseUploadResponse(total, errMsg));
		}
		// Only SucceededLicenses are saved; failed entries stay in uploadResult and are reported
		// through GetErrorString and PrepareErrorResponse.
		var operationSave = await _licensesService.SaveUserLicensesAsync(uploadResult.SucceededLicenses, default);
		var errorStrBuilder = new StringBuilder();

		// The upload status is not Exception at this point, but any exception message it still
		// carries becomes the start of the error text.
		if (operationUpload?.Exception?.Message != null)
		{
			errorStrBuilder.Append(operationUpload.Exception.Message);
		}

		// A save failure adds its message after a space. Any non-empty error text makes errorStr
		// non-empty, so the request ends as a failure even though some licences may already be
		// saved.
		if (operationSave.Status == StatusOperation.Exception)
		{
			errorStrBuilder.Append(" ");
			errorStrBuilder.Append(operationSave.Exception.Message);
		}

		// The counts are appended only for types above zero. For example, Pro 2, Base 0 and CPM 1
		// give the localized phrase followed by " Pro: 2 CPM: 1", plus two changed-parameter
		// records.
		var successStrBuilder = new StringBuilder(_localizer["LicenseWasAddedSuccessfully"]);
		var changedParameters = new List<ChangedParameterRecord>();

		if (uploadResult.ProLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "ProLicensesAmount",
				Value = uploadResult.ProLicensesCount.ToString()
			});
			successStrBuilder.Append($" Pro: {uploadResult.ProLicensesCount}");
		}
		if (uploadResult.BaseLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "BaseLicensesAmount",
				Value = uploadResult.BaseLicensesCount.ToString()
			});
			successStrBuilder.Append($" Base: {uploadResult.BaseLicensesCount}");
		}
		if (uploadResult.CPMLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "CPMLicensesAmount",
				Value = uploadResult.CPMLicensesCount.ToString()
			});
			successStrBuilder.Append($" CPM: {uploadResult.CPMLicensesCount}");
		}

		var res = operationUpload.Result;
		// Appends the failed-licence summary to whatever error text was already collected. An
		// empty return is the only case treated as success.
		var errorStr = GetErrorString(res, errorStrBuilder);
		// Written on both outcomes with the file's form name as the object address, and always at
		// ImportanceLevel.Error, even when the result is "Success".
		await _auditService.AddSecurityAuditRecordAsync(
			SecurityLoggableAction.LicenceUploaded,
			ImportanceLevel.Error,
			nameof(UserLicense),
			null,
			licenseFile.Name,
			changedParameters,
			operationResult: string.IsNullOrEmpty(errorStr) ? "Success" : "Failed",
			message: string.IsNullOrEmpty(errorStr) ? "License was added successfully" : "An error occurred while processing the license",
			user: null,
			serverName: null,
			clientAddress: null,
			cToken: default
		);
		return string.IsNullOrEmpty(errorStr)
			? ResponseHelper.SuccessResponse(successStrBuilder.ToString())
			: PrepareErrorResponse(res, total);
	}

	// Carries no Authorize attribute. Instead it is refused once the admin user holds any licence
	// reference whose licence is Active, so it only works before an active admin licence exists.
	[AcceptVerbs("Post")]
	[ActionName("license-first")]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> UploadFirstLicenseAsync(CancellationToken cToken)
	{
		var adminUser = await _usersService.GetAdminUser();
		// Both conditions must hold on the same reference: it belongs to the admin user and its
		// licence status is Active.
		var adminWasCreated = await _db.UserLicenseReferences.AnyAsync(a => a.UserId==adminUser.Id
																											 && a.UserLicense.LicenseStatus == LicenseStatus.Active,default);
		if (adminWasCreated)
		{
			await _auditService.AddSecurityAuditRecordAsync(
				SecurityLoggableAction.LicenceUploaded,
				ImportanceLevel.Error,
				nameof(UserLicense),
				operationObjectName: null,
				operationObjectAddress: null,
				changedParametersData: null,
				operationResult: "Failed",
				message: "Not a first-time upload, should upload via admin"
			);
			return BadRequest(new LicenseUploadResponse(0, _localizer["MethodIsUnavailable"]));
		}

		var licenseFile = Request.Form.Files.FirstOrDefault();
		if (licenseFile == null)
		{
			await _auditService.AddSecurityAuditRecordAsync(
				SecurityLoggableAction.LicenceUploaded,
				ImportanceLevel.Error,
				nameof(UserLicense),
				operationObjectName: null,
				operationObjectAddress: null,
				changedParametersData: null,
				operationResult: "Failed",
				message: "File is not found"
			);
			return BadRequest(new LicenseUploadResponse(0, _localizer["LicenseFileIsNotFound"]));
		}
		var operationUpload = await _licensesService.UploadLicenseAsync(licenseFile, true, cToken);
		// A null Result is also rejected here, so the code below can dereference
		// operationUpload.Result.
		if (operationUpload.Status == StatusOperation.Exception || operationUpload.Result == null)
		{
			return BadRequest(new LicenseUploadResponse(0, operationUpload.Exception.Message));
		}

		var total = operationUpload.Result?.Total ?? 0;

		var uploadResult = operationUpload.Result;
		// The validated result, not the raw upload result, supplies the licences that are saved
		// and the failures passed to GetErrorString and PrepareErrorResponse.
		var operationValidate = _licensesService.ValidateLicenseFileHasProLicense(operationUpload.Result);

		if (operationValidate.Status == StatusOperation.Exception)
		{
			// An Exception status from the validation returns a 400 carrying the upload total.
			// Nothing has been saved at this point.
			return BadRequest(new LicenseUploadResponse(total, _localizer["SufficientLicenseFileForAdministratorIsNotFound"]));
		}

		// The save's operation result is not inspected here, unlike in the regular upload. Only
		// SetAdminLicense and the failed licences can turn this request into an error.
		await _licensesService.SaveUserLicensesAsync(operationValidate.Result.SucceededLicenses,default);

		// Counts shown to the caller come from the raw upload result, not from the validated one.
		var successStrBuilder = new StringBuilder(_localizer["LicenseWasAddedSuccessfully"]);
		var changedParameters = new List<ChangedParameterRecord>();

		if (uploadResult.ProLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "ProLicensesAmount",
				Value = uploadResult.ProLicensesCount.ToString()
			});
			successStrBuilder.Append($" Pro: {uploadResult.ProLicensesCount}");
		}
		if (uploadResult.BaseLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "BaseLicensesAmount",
				Value = uploadResult.BaseLicensesCount.ToString()
			});
			successStrBuilder.Append($" Base: {uploadResult.BaseLicensesCount}");
		}
		if (uploadResult.CPMLicensesCount > 0)
		{
			changedParameters.Add(new ChangedParameterRecord
			{
				ParameterName = "CPMLicensesAmount",
				Value = uploadResult.CPMLicensesCount.ToString()
			});
			successStrBuilder.Append($" CPM: {uploadResult.CPMLicensesCount}");
		}

		var errorStrBuilder = new StringBuilder();
		// Runs after the licences are saved. A failure message becomes the first part of the error
		// text.
		var adminLicense = await _licensesService.SetAdminLicense();
		if (adminLicense.Status == StatusOperation.Exception)
		{
			errorStrBuilder.Append(adminLicense.Exception.Message);
		}

		var res = operationValidate.Result;
		var errorStr = GetErrorString(res, errorStrBuilder);

		// The subject name gets an " upload first-time" suffix, which separates these records from
		// regular uploads. The message is null on success.
		await _auditService.AddSecurityAuditRecordAsync(
			SecurityLoggableAction.LicenceUploaded,
			ImportanceLevel.Error,
			nameof(UserLicense) + " upload first-time",
			null,
			licenseFile.Name,
			changedParameters,
			operationResult: string.IsNullOrEmpty(errorStr) ? "Success" : "Failed",
			message: string.IsNullOrEmpty(errorStr) ? null : "An error occurred while processing the license",
			user: null,
			serverName: null,
			clientAddress: null,
			cToken: default
		);
		return string.IsNullOrEmpty(errorStr)
			? ResponseHelper.SuccessResponse(successStrBuilder.ToString())
			: PrepareErrorResponse(res, total);
	}

	// The checks run in a fixed order and the first match decides the message. If every failed
	// entry has a null LicenseId, the result is LicenseFileIsNotFound whatever their types.
	// List.TrueForAll returns true for an empty list, so an error that comes only from a save or
	// admin-licence message also lands there. A list holding one existing and one expired licence,
	// both with ids, yields LicenseAlreadyExists, because that check comes before the expired one.
	private IActionResult PrepareErrorResponse(LicenseUploadResult res, int total)
	{
		if (res.FailedLicenses.TrueForAll(x => x.LicenseId == null)) return BadRequest(new LicenseUploadResponse(total, _localizer["LicenseFileIsNotFound"]));
		if (res.FailedLicenses.Exists(x => x.Type == ErrorLicenseType.LicenseExistsError)) return BadRequest(new LicenseUploadResponse(total, _localizer["LicenseAlreadyExists"]));
		if (res.FailedLicenses.Exists(x => x.Type == ErrorLicenseType.InvalidLicense)) return BadRequest(new LicenseUploadResponse(total, _localizer["LicensesIncorrectUID"]));
		if (res.FailedLicenses.Exists(x => x.Type == ErrorLicenseType.ExpiredLicense)) return BadRequest(new LicenseUploadResponse(total, _localizer["LicensesExpired"]));
		return BadRequest(new LicenseUploadResponse(total, _localizer["AnErrorOccurredWhileProcessingTheLicense"]));
	}

	// Adds text only when FailedLicenses is non-empty, so with no failed licences the return is
	// just the text the caller already appended.
	private string GetErrorString(LicenseUploadResult res, StringBuilder errorStrBuilder)
	{
		var errorList = res.FailedLicenses.ToList();
		if (errorList.Any())
		{
			var numberLicensesExists =
				errorList.Where(x => x.Type == ErrorLicenseType.LicenseExistsError).Count();
			// Invalid and expired licences share one counter. For example, 1 existing, 2 expired
			// and 3 succeeded produce the localized existing(1), invalid(2) and added(3)
			// sentences, each followed by ". ".
			var numberInvalidLicenses =
				errorList.Where(x => x.Type == ErrorLicenseType.InvalidLicense
									 || x.Type == ErrorLicenseType.ExpiredLicense)
					.Count();

			if (numberLicensesExists > 0)
			{
				errorStrBuilder.Append($"{_localizer["NumberOfExistingLicenses", numberLicensesExists]}. ");
			}

			if (numberInvalidLicenses > 0)
			{
				errorStrBuilder.Append($"{_localizer["NumberOfInvalidLicenses", numberInvalidLicenses]}. ");
			}
			// Whenever at least one licence failed, the success count is added too, even when it
			// is zero.
			errorStrBuilder.Append($"{_localizer["NumberOfSuccessfullyAddedLicenses", res.SucceededLicenses.Count]}. ");
		}

		return errorStrBuilder.ToString();
	}

	// Carries no Authorize attribute and no permission check. FirstAsync throws when
	// BILicenseConfigs has no rows, so at least one configuration row must exist.
	[AcceptVerbs("Get")]
	[ActionName("license-uid")]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetLicenseConfig()
	{
		var licenseConfig= await _db.BILicenseConfigs.FirstAsync();
		var adminUser = await _usersService.GetAdminUser();
		var isAdminLicenseValid = await _licensesService.CheckUserLicenseAsync(adminUser.Id);
		var cpmLicense = await _licensesService.GetRelevantCPMLicenseAsync();
		
		return new JsonResult(new LicenseUIDResponse
		{
			Uid = licenseConfig.LicenseUID,
			FirstAllowed = !isAdminLicenseValid,
			CpmLicense = new CPMStatus
			{
				Active = cpmLicense != null && cpmLicense.LicenseStatus == LicenseStatus.Active,
				DateEnd = cpmLicense?.EndDate
			}
		});
	}

	[AcceptVerbs("Post")]
	[ActionName("license-usage")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[ProducesResponseType(typeof(IEnumerable<LicenseUsageViewModel>), StatusCodes.Status200OK)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetLicenseUsage(
		[FromBody] LicenseUsageRequest request)
	{
		// Read permission is checked against all three licence page types in one call. The same
		// list is used by license-stat and license-details.
		var pageTypes = new List<AdminPageType> { AdminPageType.Licenses, AdminPageType.LicensesPro, AdminPageType.LicensesBase };
		var hasPermission = await _accessService.IsMethodAccessible(pageTypes, AllowOperationType.Read);
		if (!hasPermission)
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
		}
		// The request is passed through unchanged. Its filtering by type and end date happens
		// inside LicensesService.
		var licUsage = await _licensesService.GetLicenseUsageByTypesAndEndDates(request);
		return new JsonResult(licUsage);
	}

	[AcceptVerbs("Get")]
	[ActionName("license-stat")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetLicenseStat()
	{
		var pageTypes = new List<AdminPageType> { AdminPageType.Licenses, AdminPageType.LicensesPro, AdminPageType.LicensesBase };
		var hasPermission = await _accessService.IsMethodAccessible(pageTypes, AllowOperationType.Read);
		if (!hasPermission)
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
		}
		// The statistics view model is wrapped in a DataResponse, unlike license-usage, which
		// returns its result unwrapped.
		return new JsonResult(new DataResponse<LicenseStatViewModel>(await _licensesService.GetLicenseStatViewModel()));
	}

	[AcceptVerbs("Post")]
	[ActionName("license-details")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> GetLicenseDetails([FromBody] LicenseDetailsPageRequest request)
	{
		var pageTypes = new List<AdminPageType>
			{ AdminPageType.Licenses, AdminPageType.LicensesPro, AdminPageType.LicensesBase };
		var hasPermission = await _accessService.IsMethodAccessible(pageTypes, AllowOperationType.Read);
		if (!hasPermission)
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
		}

		if (!await _accessService.IsMethodAccessible(pageTypes, AllowOperationType.Read))
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
		}
		// Paging and filtering for the details page are done by LicensesService from the request.
		// The result is returned with 200.
		var filter = await _licensesService.GetLicenseDetailsAsync(request);
		return Ok(filter);
	}

	[AcceptVerbs("Post")]
	[ActionName("license-allocation")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> LicenseAllocationAsync([FromBody] LicenseAllocationViewModel licenseAllocation)
	{
		try
		{
			// The incoming text is matched against enum descriptions. Anything this conversion
			// throws is caught by the general handler below and returned as a 400 carrying the
			// exception message.
			var licenseType = NamingHelper.GetEnumByDescription<BILicenseTypes>(licenseAllocation.LicenseType);
			// Every type other than ZALDETECPro is checked against the analyst licence page.
			var accessPageType = licenseType == BILicenseTypes.ZALDETECPro ? AdminPageType.LicensesPro : AdminPageType.LicensesBase;
			if (!await _accessService.IsMethodAccessible(accessPageType, AllowOperationType.Update))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
			}
			// The permission check must stay before this call, because the required page depends
			// on the licence type parsed above.
			var result = await _licensesService.LicenseAllocation(licenseAllocation, licenseType);
			// A NotFound result gets the same LicNotFound response as LicenseNotFoundException.
			if (result.Status == StatusOperation.NotFound)
			{
				return LicenseBadRequestResponse();
			}
			// Any other status goes to ResponseHelper.CreateResponse, which gets the localized
			// linked-success text.
			return ResponseHelper.CreateResponse(result, _localizer["LicSuccessLinked"]);
		}
		catch (LicenseNotFoundException)
		{
			return LicenseBadRequestResponse();
		}
		catch (Exception ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	[AcceptVerbs("Post")]
	[ActionName("license-collector")]
	[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
	[CheckBlockedTokens]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> LicenseCollectorAsync([FromBody] List<string> usersId)
	{
		// Delete permission on either the analyst page or the Pro page is enough. Only a caller
		// lacking both is refused.
		var licenseBaseAccess = await _accessService.IsMethodAccessible(AdminPageType.LicensesBase, AllowOperationType.Delete);
		var licenseProAccess = await _accessService.IsMethodAccessible(AdminPageType.LicensesPro, AllowOperationType.Delete);
		if (!licenseBaseAccess && !licenseProAccess)
		{
			return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
		}
		// The service returns the affected user ids grouped as Analyst, Professional and Nfr. Each
		// group gets its own audit action below.
		var operation = await _licensesService.LicenseCollector(usersId,true);
		switch (operation.Status)
		{
			case StatusOperation.Success:
				{
					// The id-to-name dictionary is loaded once and shared by all three audit
					// calls.
					var userNamesByIdsDictionary = await _usersService.GetUserNamesByIdsDictionary();
					await AddSecurityAuditRecord(userNamesByIdsDictionary, operation.Result.Analyst, SecurityLoggableAction.AnalystLicencesAllocated);
					await AddSecurityAuditRecord(userNamesByIdsDictionary, operation.Result.Professional, SecurityLoggableAction.ProLicencesAllocated);
					await AddSecurityAuditRecord(userNamesByIdsDictionary, operation.Result.Nfr, SecurityLoggableAction.NfrLicencesAllocated);
					return Ok(new SuccessResponse(_localizer["LicSuccessUnlinked"]));
				}
			case StatusOperation.Exception:
				// The body message may be null if the operation carries no exception object.
				return BadRequest(new ErrorResponse(operation.Exception?.Message));
			default:
				// Any other status produces a 400 with no body.
				return BadRequest();
		}
	}

	// Shared by LicenseAllocationAsync for both a NotFound status and a LicenseNotFoundException,
	// so the client sees the same LicNotFound error either way.
	private BadRequestObjectResult LicenseBadRequestResponse()
	{
		return BadRequest(new ErrorResponse(_localizer["LicNotFound"].ToString()));
	}

	// Writes nothing for an empty list. Each id is looked up with the dictionary indexer, which
	// throws KeyNotFoundException for an id missing from the dictionary.
	private async Task AddSecurityAuditRecord(Dictionary<string, string> userNamesByIdsDictionary,
		List<string> resultList, SecurityLoggableAction securityLoggableAction)
	{
		if (resultList.Count > 0)
		{
			// For example, ids ["id1","id2"] mapping to "name1" and "name2" give "name1, name2".
			// That string is the object name and the UserList value, while "id1, id2" is the
			// object address.
			var usernamesJoined = string.Join(", ", resultList.Select(s => userNamesByIdsDictionary[s]));
			var changedParameters = new List<ChangedParameterRecord>()
			{
				new() { ParameterName = "UserList", Value = usernamesJoined }
			};
			await _auditService.AddSecurityAuditRecordAsync(
				securityLoggableAction,
				ImportanceLevel.Error,
				"User",
				usernamesJoined,
				string.Join(", ", resultList),
				changedParameters,
				operationResult: "Success",
				message: "License was revoked"
			);
		}
	}
}
