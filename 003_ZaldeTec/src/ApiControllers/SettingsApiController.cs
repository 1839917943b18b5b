/*
 * Exposes JSON endpoints under api/v0 for reading and changing grouped application settings,
 * managing LDAP and OpenID user connectors, and building the login page configuration. Most
 * actions first ask the admin access service whether the caller may perform a read, create, update
 * or delete on a given admin page, and answer 403 when it refuses. Connector create and update run
 * a connection check, hand persistence to the typed connector services, and pass the resulting
 * operation through GetAnswerByOperation, which turns statuses and exception types into localized
 * JSON responses. For LDAP connectors with cron settings, ScheduleLdapUserImportJob replaces a
 * scheduler job keyed by connector id, and the delete action removes the job under that same key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using AutoMapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing.Constraints;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.UserConnector;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Settings;
using ZaldeTec.ViewModels.UserConnectors;

using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Each action's ActionName is substituted for [action], so a name such as
/// "settings/user-connector/{id}" becomes the route api/v0/settings/user-connector/{id} and the id
/// is bound from that segment. Bearer authentication applies to every action except one that opts
/// out with AllowAnonymous.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[Route("api/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Settings API")]
[ApiController]
public sealed class SettingsApiController : ControllerBase
{
    /// <summary>
    /// Localizer scoped to this controller's own resources, used for the settings-specific
    /// messages; connector and access messages mostly come from the shared localizer below.
    /// </summary>
    private readonly IStringLocalizer _localizer;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly ISettingsService _settingsService;
    private readonly IUserConnectorService<LdapUserConnector> _ldapConnectorService;
    private readonly IUserConnectorService<OpenIdUserConnectorDTO> _openIdConnectorService;
    /// <summary>
    /// Concrete service, separate from the two typed connector services, used where the connector
    /// type is not known in advance: lookup by id and deletion.
    /// </summary>
    private readonly UserConnectorService _userConnectorService;
    private readonly ILogger _logger;
    private readonly IAuditService _auditService;
    private readonly IPersistentDataService _persistentDataService;
    private readonly ILdapCronSettingsService _ldapCronSettingsService;
    private readonly IImportUserService _importUserService;
    /// <summary>
    /// Its IsNotConcurrent flag decides which import method the scheduled LDAP job calls.
    /// </summary>
    private readonly LdapSettings _ldapSettings;
    private readonly OpenIdSettings _openIdSettings;
    /// <summary>
    /// Used only to test LDAP connectivity before a connector is created or updated.
    /// </summary>
    private readonly ILdapUserCatalog _ldapUserCatalog;

    public SettingsApiController(IStringLocalizer<SettingsApiController> localizer, IMapper mapper,
        ISettingsService settingsService, IUserConnectorService<LdapUserConnector> ldapConnectorService,
        IUserConnectorService<OpenIdUserConnectorDTO> openIdConnectorService, UserConnectorService userConnectorService,
        ILogger<SettingsApiController> logger, IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService accessService, IAuditService auditService,
        IPersistentDataService persistentDataService, ILdapCronSettingsService ldapCronSettingsService,
        IImportUserService importUserService, IOptions<LdapSettings> ldapSettings,
        IOptions<OpenIdSettings> openIdSettings, ILdapUserCatalog ldapUserCatalog)
    {
        _localizer = localizer;
        _mapper = mapper;
        _settingsService = settingsService;
        _ldapConnectorService = ldapConnectorService;
        _openIdConnectorService = openIdConnectorService;
        _userConnectorService = userConnectorService;
        _logger = logger;
        _localizerShared = localizerShared;
        _accessService = accessService;
        _auditService = auditService;
        _persistentDataService = persistentDataService;
        _ldapCronSettingsService = ldapCronSettingsService;
        _importUserService = importUserService;
        // Options values are read once here, so the controller keeps the LDAP and OpenID settings
        // that were resolved when it was constructed.
        _ldapSettings = ldapSettings.Value;
        _openIdSettings = openIdSettings.Value;
        _ldapUserCatalog = ldapUserCatalog;
    }

    /// <summary>
    /// Returns one settings group when a key is given, or all groups when the query value is
    /// missing.
    /// </summary>
    [CheckBlockedTokens]
    [HttpGet]
    [ActionName("settings")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetSettingByKey (SettingsGroup? key)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Read))
        {
            // The status is set on the response itself because the JsonResult below carries no
            // status code of its own and so leaves the 403 in place.
            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }

        // A null key means no group was requested, so the whole settings set is returned instead
        // of failing.
        return key != null ? Ok(_settingsService.GetSettingsByGroup(key.Value)) : Ok(_settingsService.GetAllSettings());
    }

    /// <summary>
    /// Saves the complete settings payload in one call. The useful-links enabled flag is excluded
    /// from this path and can only change through UpdateUsefulLinksSettings.
    /// </summary>
    [CheckBlockedTokens]
    [HttpPost]
    [ActionName("settings")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateSettings([FromBody] AllSettings allSettings)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Update))
        {
            return ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403);
        }

        if (allSettings == null)
            return BadRequest(new ErrorResponse(_localizer["PayLoadNotFound"].ToString()));

        // Overwrites whatever Useful enabled value the client posted with the stored one. Without
        // this, saving the general settings form would silently reset or flip the useful-links
        // switch.
        allSettings.Useful.Settings.Enabled.Value = _settingsService.GetSettingsByGroup<UsefulSettings>().Enabled.Value;

        // Any exception from the save is reported as a generic upload failure with 400, so the
        // underlying cause is not passed to the client.
        try
        {
            _settingsService.UpdateSettings(allSettings);
            return Ok(new SuccessResponse(_localizer["Success"].ToString()));
        }
        catch (Exception)
        {
            return BadRequest(new ErrorResponse(_localizer["FailedUploadData"].ToString()));
        }
    }

    /// <summary>
    /// Lists every SettingsGroup member as an id and name pair that clients can send back as the
    /// key for the settings GET.
    /// </summary>
    [CheckBlockedTokens]
    [HttpGet]
    [ActionName("settings/keys")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAllSettingsKeys()
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Read))
        {
            return ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403);
        }
        // Each enum name is parsed back to its numeric value; for a member named X with value 3
        // the item is { Id = 3, Name = "X" }.
        var keys = Enum.GetNames(typeof(SettingsGroup)).Select(s => new SettingsKeyViewModel
        {
            Id = (int)Enum.Parse(typeof(SettingsGroup), s),
            Name = s
        }).ToList();
        return Ok(keys);
    }

    /// <summary>
    /// Returns one page of LDAP connectors, filtered and sorted as the request body describes.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [HttpPost]
    [ActionName("settings/user-connector/ldap/list")]
    [ProducesResponseType(typeof(PagedList<LdapUserConnectorViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 500)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetLdapUserConnectorsPage([FromBody] LdapConnectorPageRequest request,
        CancellationToken cToken = default)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Read))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403);
        }

        // The request supplies its own Filters and Sort and is itself passed in two argument
        // positions; cToken lets the client abort the query.
        var op = await _ldapConnectorService.GetConnectorsPageAsync(request, request.Filters, request.Sort, request,
            cToken);
        switch (op.Status)
        {
            case StatusOperation.Success:
                // Map projects the page's connectors into LdapUserConnectorViewModel items, so the
                // response keeps the page shape with view-model items.
                return Ok(op.Result.Map(connectors => _mapper.Map<IEnumerable<LdapUserConnectorViewModel>>(connectors)));
            // A service exception becomes a 500 carrying the exception message.
            case StatusOperation.Exception:
                return ResponseHelper.ErrorResponse(op.Exception.Message, 500);
            case StatusOperation.NotFound:
            case StatusOperation.AccessDenied:
            case StatusOperation.Aborted:
            // NotFound, AccessDenied, Aborted and any other status are not expected from this
            // service and raise NotSupportedException rather than producing a response.
            default:
                throw new NotSupportedException("Данные ответ сервиса не поддерживается");
        }
    }

    /// <summary>
    /// Same flow as the LDAP page action, for OpenID connectors.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [HttpPost]
    [ActionName("settings/user-connector/openid/list")]
    [ProducesResponseType(typeof(PagedList<OpenIdUserConnectorViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 500)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetOpenIdUserConnectorsPage([FromBody] OpenIdConnectorPageRequest request,
        CancellationToken cToken = default)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Read))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403);
        }

        var op =
            await _openIdConnectorService.GetConnectorsPageAsync(request, request.Filters, request.Sort, request,
                cToken);
        switch (op.Status)
        {
            case StatusOperation.Success:
                // A JsonResult without a status code yields 200, so this matches the Ok result of
                // the LDAP list.
                return new JsonResult(op.Result.Map(connectors => _mapper.Map<IEnumerable<OpenIdUserConnectorViewModel>>(connectors)));
            case StatusOperation.Exception:
                return ResponseHelper.ErrorResponse(op.Exception.Message, 500);
            case StatusOperation.NotFound:
            case StatusOperation.AccessDenied:
            case StatusOperation.Aborted:
            default:
                throw new NotSupportedException("Данные ответ сервиса не поддерживается");
        }
    }

    /// <summary>
    /// Looks up a connector of any type by id and returns the view model that the service already
    /// builds.
    /// </summary>
    [CheckBlockedTokens]
    [HttpGet]
    [ActionName("settings/user-connector/{id}")]
    [ProducesResponseType(typeof(LdapUserConnectorViewModel), 200)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetUserConnectorById([FromRoute] int id, CancellationToken cToken = default)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Read))
        {
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) { StatusCode = 403 };
        }

        // The service produces the view model itself, so no mapping happens in this action.
        var op = await _userConnectorService.GetConnectorViewModelByIdAsync(id, cToken);
        JsonResult result;
        switch (op.Status)
        {
            case StatusOperation.Exception:
                // This result sets no status code, so the error body goes out with the response's
                // current status.
                result = new JsonResult(new ErrorResponse(op.Exception.Message));
                break;
            case StatusOperation.NotFound:
                result = new JsonResult(new ErrorResponse(_localizer["UserConnectorNotFound"].ToString()))
                    { StatusCode = 404 };
                break;
            case StatusOperation.Success:
                result = new JsonResult(op.Result);
                break;
            case StatusOperation.AccessDenied:
                result = new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = 403 };
                break;
            case StatusOperation.Aborted:
                // An aborted lookup is rethrown as cancellation instead of being turned into a
                // response.
                throw new OperationCanceledException();
            default:
                throw new ArgumentOutOfRangeException();
        }

        return result;
    }

    /// <summary>
    /// Turns the outcome of a connector create, update or delete into an HTTP response. On success
    /// the input's Type string picks the view model to map into and type picks the message; on
    /// failure the exception type picks a localized 400 message.
    /// </summary>
    private IActionResult GetAnswerByOperation(TypeResponseOperation type,
        IOperationResult<AbstractUserConnector> operation, InputUserConnectorViewModel input)
    {
        switch (operation.Status)
        {
            // Type is compared with the enum member's name, so only the exact string "Ldap"
            // matches here.
            case StatusOperation.Success when input.Type == UserConnectorType.Ldap.ToString():
            {
                string message;
                switch (type)
                {
                    case TypeResponseOperation.Create:
                        message = _localizerShared["UserConnectorWasCreatedSuccessfully"].ToString();
                        break;
                    case TypeResponseOperation.Update:
                        message = _localizerShared["UserConnectorWasUpdatedSuccessfully"].ToString();
                        break;
                    case TypeResponseOperation.Delete:
                        message = _localizerShared["UserConnectorWasDeletedSuccessfully"].ToString();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }

                // The response carries the message, the label "UserConnector" and the mapped
                // connector as data.
                return new JsonResult(new SuccessWithDataResponse<LdapUserConnectorViewModel>(message,
                    "UserConnector", _mapper.Map<LdapUserConnectorViewModel>(operation.Result)));
            }
            case StatusOperation.Success when input.Type == UserConnectorType.OpenId.ToString():
            {
                string message;
                switch (type)
                {
                    case TypeResponseOperation.Create:
                        message = _localizerShared["UserConnectorWasCreatedSuccessfully"].ToString();
                        break;
                    case TypeResponseOperation.Update:
                        message = _localizerShared["UserConnectorWasUpdatedSuccessfully"].ToString();
                        break;
                    case TypeResponseOperation.Delete:
                        message = _localizerShared["UserConnectorWasDeletedSuccessfully"].ToString();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }

                // The result is cast to the OpenID DTO before mapping; a result of any other type
                // reaches the mapper as null.
                return new JsonResult(new SuccessWithDataResponse<OpenIdUserConnectorViewModel>(message, "UserConnector",
                    _mapper.Map<OpenIdUserConnectorViewModel>(operation.Result as OpenIdUserConnectorDTO)));
            }
            // A successful operation whose input type matches neither connector type is reported
            // as 404.
            case StatusOperation.Success:
                return new JsonResult(
                        new OperationResponse<string>(
                            _localizerShared["UserConnectorTypeIsNotRecognized"].ToString()))
                { StatusCode = 404 };
            // Create and update also route failed connection checks here, wrapped as an error
            // operation, so check failures and save failures share these messages.
            case StatusOperation.Exception:
                switch (operation.Exception)
                {
                    // Duplicate name and duplicate key are told apart by their exception types,
                    // and each gets its own message.
                    case UserConnectorDuplicateException:
                        return new JsonResult(
                                new ErrorResponse(_localizerShared["UserConnectorWithTheSameNameAlreadyExists"]
                                    .ToString())) { StatusCode = 400 };

                    case UserConnectorKeyDuplicateException:
                        return new JsonResult(
                                new ErrorResponse(_localizerShared["UserConnectorWithTheSameKeyAlreadyExists"]
                                    .ToString())) { StatusCode = 400 };
                    case UserConnectorConnectionFailedException ucFEx:
                        // The localized template is expected to hold a placeholder that receives
                        // the connection failure's message.
                        return new JsonResult(new ErrorResponse(string.Format(
                                _localizerShared["UserConnectorConnectionFailed"].ToString(), ucFEx.Message)))
                            { StatusCode = 400 };
                    // LDAP protocol errors report both the numeric error code and the message,
                    // filling the template's first and second placeholders.
                    case LdapException ldapEx:
                        return new JsonResult(new ErrorResponse(string.Format(
                                _localizerShared["UserConnectorLdapException"].ToString(), ldapEx.ErrorCode, ldapEx.Message)))
                            { StatusCode = 400 };
                    // The missing attribute key goes in as a localizer argument, and the resulting
                    // text is then formatted again with the exception message.
                    case DirectoryAttributeNotFoundException dirAttrEx:
                        return new JsonResult(new ErrorResponse(string.Format(
                                _localizerShared["DirectoryAttributeNotFound", dirAttrEx.Key].ToString(),
                                dirAttrEx.Message)))
                            { StatusCode = 400 };
                    // Any other exception passes its raw message to the client, still with 400.
                    default:
                        return new JsonResult(new ErrorResponse(operation.Exception.Message))
                            { StatusCode = 400 };
                }

            // NotFound and AccessDenied use OperationResponse bodies rather than ErrorResponse,
            // with 404 and 403.
            case StatusOperation.NotFound:
                return new JsonResult(new OperationResponse<string>(
                        _localizerShared["UserConnectorNotFound"].ToString()))
                    { StatusCode = 404 };
            case StatusOperation.AccessDenied:
                return new JsonResult(new OperationResponse<string>(
                        _localizerShared["AccessDenied"].ToString()))
                    { StatusCode = 403 };
            case StatusOperation.Aborted:
                // Aborted operations surface as cancellation, and statuses outside the enum's
                // handled values raise ArgumentOutOfRangeException.
                throw new OperationCanceledException();
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Creates a connector after checking that it can connect. For LDAP with enabled cron settings,
    /// it also schedules the periodic user import job.
    /// </summary>
    [CheckBlockedTokens]
    [HttpPost]
    [ActionName("settings/user-connector")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateUserConnector([FromBody] InputUserConnectorViewModel input,
        CancellationToken cToken = default)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Create))
        {
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = 403 };
        }

        // Each arm is guarded on the Type string because the arms compare against computed enum
        // names. Disabled LDAP connectors skip the check, while OpenID connectors are always
        // checked. A null result marks an unknown type.
        var checkConnectionOp = input.Type switch
        {
            _ when input.Type == UserConnectorType.Ldap.ToString() => input.IsEnabled
                ? await _ldapUserCatalog.CheckConnectionAsync(_mapper.Map<LdapUserConnector>(input), cToken)
                : OperationResult.Success(),
            _ when input.Type == UserConnectorType.OpenId.ToString() => await _openIdConnectorService
                .CheckConnectionAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken),
            _ => null
        };
        if (checkConnectionOp is null)
            return ResponseHelper.ErrorResponse(
                _localizerShared["UserConnectorTypeIsNotRecognized"].ToString(), 404);
        // The check failure is wrapped in an LDAP-typed error only to fit GetAnswerByOperation's
        // signature; its Exception branch handles the error for either connector type.
        if (checkConnectionOp.Status == StatusOperation.Exception)
            return GetAnswerByOperation(TypeResponseOperation.Create,
                OperationResult.Error<LdapUserConnector>(checkConnectionOp.Exception), input);


        IOperationResult<AbstractUserConnector> op;
        if (input.Type == UserConnectorType.Ldap.ToString())
        {
            var comingDto = _mapper.Map<LdapUserConnector>(input);
            // Persists the LDAP connector first; the job is scheduled only from the saved result,
            // so it can use the id the store assigned.
            op = await _ldapConnectorService.CreateConnectorAsync(comingDto, cToken);
            //если не успешно то выходим из функции
            if (op.Status != StatusOperation.Success || comingDto.CronSettings is not { IsEnabled: true } ||
                op.Result is not LdapUserConnector response)
                return GetAnswerByOperation(type: TypeResponseOperation.Create, operation: op, input);
            // The job is registered as active only when both the cron settings and the connector
            // are enabled; with cron enabled but the connector disabled, it is scheduled inactive.
            var isJobActivated = response.CronSettings.IsEnabled && response.Connector.IsEnabled;
            // The id comes from the created connector, so the job key matches the one
            // DeleteLdapUserConnectorAsync later removes.
            var jobCreationOperation = ScheduleLdapUserImportJob(response.Connector.Id, response.CronSettings, isJobActivated);
            // When scheduling fails the connector already exists, but the client receives a 400
            // with the scheduler's message instead of the success response.
            if (jobCreationOperation.Status == StatusOperation.Exception)
                return ResponseHelper.ErrorResponse(jobCreationOperation.Exception.Message, 400);
        }
        else if (input.Type == UserConnectorType.OpenId.ToString())
            op = await _openIdConnectorService.CreateConnectorAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken);
        else
            return ResponseHelper.ErrorResponse(
                _localizerShared["UserConnectorTypeIsNotRecognized"].ToString(), 404);

        // Reached for OpenID creation and for LDAP creation after a successful scheduling step.
        return GetAnswerByOperation(type: TypeResponseOperation.Create, operation: op, input);
    }

    /// <summary>
    /// Обновляет настройки подключения. После обновления подтягивает текущие настройки автоматического импорта и активирует или удаляет джоб.
    /// </summary>
    [CheckBlockedTokens]
    [HttpPut]
    [ActionName("settings/user-connector/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateUserConnector([FromRoute] int id,
        [FromBody] InputUserConnectorViewModel input, CancellationToken cToken = default)
    {
        // Unlike creation, the access check uses the Update operation.
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Update))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
        }

        // Starts as success, so a disabled connector skips the connectivity check entirely and
        // goes straight to saving.
        IOperationResult checkConnectionOp = OperationResult.Success();
        if (input.IsEnabled)
        {
            // Matching on nameof gives the same strings as the ToString comparisons used
            // elsewhere. An unknown type is rejected here only when the connector is enabled;
            // otherwise the else branch below rejects it.
            switch (input.Type)
            {
                case nameof(UserConnectorType.Ldap):
                    checkConnectionOp = await _ldapUserCatalog.CheckConnectionAsync(_mapper.Map<LdapUserConnector>(input), cToken);
                    break;
                case nameof(UserConnectorType.OpenId):
                    checkConnectionOp = await _openIdConnectorService.CheckConnectionAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken);
                    break;
                default:
                    return ResponseHelper.ErrorResponse(_localizerShared["UserConnectorTypeIsNotRecognized"].ToString(), 404);
            }
        }

        if (checkConnectionOp.Status == StatusOperation.Exception)
            return GetAnswerByOperation(TypeResponseOperation.Update,
                OperationResult.Error<LdapUserConnector>(checkConnectionOp.Exception), input);

        IOperationResult<AbstractUserConnector> op;
        if (input.Type == UserConnectorType.Ldap.ToString())
        {
            var comingDto = _mapper.Map<LdapUserConnector>(input);
            op = await _ldapConnectorService.UpdateConnectorAsync(id, comingDto, cToken);
            // Any non-null cron settings cause rescheduling, even disabled ones. In that case the
            // job is re-added with isEnabled false, which keeps the schedule registered but
            // inactive.
            if (op.Status == StatusOperation.Success && comingDto.CronSettings != null)
            {
                var isJobActivated = comingDto.CronSettings.IsEnabled && comingDto.Connector.IsEnabled;
                // The job key is built from the Id of the mapped DTO.
                var jobCreationOperation = ScheduleLdapUserImportJob(comingDto.Id, comingDto.CronSettings, isJobActivated);
                if (jobCreationOperation.Status == StatusOperation.Exception)
                    return ResponseHelper.ErrorResponse(jobCreationOperation.Exception.Message, 400);
            }
        }
        else if (input.Type == UserConnectorType.OpenId.ToString())
            op = await _openIdConnectorService.UpdateConnectorAsync(id, _mapper.Map<OpenIdUserConnectorDTO>(input),
                cToken);
        else
            return new JsonResult(new OperationResponse<string>(_localizerShared["UserConnectorTypeIsNotRecognized"].ToString()))
                { StatusCode = 404 };

        // Both connector types end here. A scheduling failure returns earlier with 400 even though
        // the update was saved.
        return GetAnswerByOperation(TypeResponseOperation.Update, op, input);
    }

    /// <summary>
    /// Replaces the scheduler entry for one LDAP connector: it removes any existing job under the
    /// connector's key, then adds it again with the given cron expression, time zone and active
    /// flag. Removing first means a changed expression or time zone never leaves the old schedule
    /// running.
    /// </summary>
    private IOperationResult ScheduleLdapUserImportJob(int connectorId, CronSettings cronSettings, bool isEnabled)
    {
        //даем уникальное имя каждому джобу ЛДАП
        var ldapJobId = $"job_connector_id_{connectorId}";

        // Удаляет джоб, Добавляет или обновляет задачу в планировщике
        _ldapCronSettingsService.RemoveIfExistCronJob(ldapJobId);
        // IsNotConcurrent selects the import method the job invokes. The lambdas capture
        // connectorId and pass a default CancellationToken, so scheduled runs cannot be cancelled
        // through a token from this request.
        return _ldapSettings.IsNotConcurrent
            ? _ldapCronSettingsService.AddOrUpdateCronJob(ldapJobId,
                () => _importUserService.ImportLdapUserConcurrentDisabledAsync(connectorId, default(CancellationToken)), cronSettings.Expression,
                cronSettings.TimeZone, isEnabled)
            : _ldapCronSettingsService.AddOrUpdateCronJob(ldapJobId, () => _importUserService.ImportLdapUserAsync(connectorId, default(CancellationToken)),
                cronSettings.Expression, cronSettings.TimeZone, isEnabled);
    }

    /// <summary>
    /// Deletes a connector of any type, then removes the LDAP import job that may be keyed by its
    /// id.
    /// </summary>
    [CheckBlockedTokens]
    [HttpDelete]
    [ActionName("settings/user-connector/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteLdapUserConnectorAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // The id as a string is recorded as the operation object address in the security audit
        // entry.
        var strId = id.ToString();
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Delete))
        {
            // A denied delete is written to the security audit with Warn importance before the 403
            // is returned.
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.AdminActionAccessDenied,
                ImportanceLevel.Warn, "UserConnector", operationObjectName: null, operationObjectAddress: strId,
                changedParametersData: null, operationResult: "Failed", message: nameof(OperationResult.AccessDenied));
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
        }

        // The service reports its outcome as a string; only an exact ordinal match with "Failed"
        // is treated as failure.
        var op = await _userConnectorService.DeleteConnectorAsync(id, cToken);
        if (op.Equals("Failed", StringComparison.Ordinal))
            return ResponseHelper.ErrorResponse(_localizerShared["UserConnectorNotFound"].ToString(), 500);

        // Must be built exactly as in ScheduleLdapUserImportJob, so it finds the job that was
        // created for this connector.
        var ldapJobId = $"job_connector_id_{id}";
        // Removal is attempted for OpenID connectors too; for them no job under this key is
        // expected.
        var operation = _ldapCronSettingsService.RemoveIfExistCronJob(ldapJobId);
        return operation.Status != StatusOperation.Exception
            ? Ok(new SuccessResponse(_localizerShared["UserConnectorWasDeletedSuccessfully"].ToString()))
            : ResponseHelper.ErrorResponse(operation.Exception.Message, 400);
    }

    /// <summary>
    /// Returns the attribute list kept in persistent data for the requested connector type, for
    /// example to fill attribute mappings.
    /// </summary>
    [CheckBlockedTokens]
    [HttpGet]
    [ActionName("settings/user-connector/entry-attributes")]
    [ProducesResponseType(typeof(EntryAttributes), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAllEntryAttributes(string connectorType)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Read))
        {
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = 403 };
        }

        // The match is exact and case sensitive against "Ldap" and "OpenId"; any other value,
        // including a missing query parameter, gives 404.
        return connectorType switch
        {
            nameof(UserConnectorType.Ldap) => new JsonResult(_persistentDataService.LdapEntryAttributes)
                { StatusCode = 200 },
            nameof(UserConnectorType.OpenId) => new JsonResult(_persistentDataService.OpenIdEntryAttributes)
                { StatusCode = 200 },
            _ => new JsonResult(new ErrorResponse(_localizerShared["NotFound"])) { StatusCode = 404 },
        };
    }

    /// <summary>
    /// Reports whether the GPT settings group is enabled. Only the class's bearer authentication
    /// and the blocked-token attribute guard it; no admin page check is made.
    /// </summary>
    [CheckBlockedTokens]
    [HttpGet]
    [ActionName("settings/gpt")]
    [ProducesResponseType(typeof(bool), 200)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public ActionResult<bool> IsEnabled()
    {
        // GetValue<bool> converts the stored setting value into a bool.
        var settings = _settingsService.GetSettingsByGroup<GPTSettings>();
        return Ok(settings.Enabled.GetValue<bool>());
    }

    /// <summary>
    /// Access is checked against the UsefulSettings admin page, not the general Settings page.
    /// </summary>
    [HttpGet]
    [ActionName("settings/useful-links")]
    [ProducesResponseType(typeof(UsefulLinkSettingsViewModel), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<ActionResult<bool>> GetUsefulLinksSettings()
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.UsefulSettings, AllowOperationType.Read))
        {
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"]))
                { StatusCode = 403 };
        }

        var settings = _settingsService.GetSettingsByGroup<UsefulSettings>();
        return Ok(new UsefulLinkSettingsViewModel
        {
            Enabled = settings.Enabled.GetValue<bool>()
        });
    }

    /// <summary>
    /// Changes only the useful-links enabled flag, the one value that UpdateSettings deliberately
    /// keeps unchanged.
    /// </summary>
    [HttpPut]
    [ActionName("settings/useful-links")]
    [ProducesResponseType(typeof(UsefulLinkSettingsViewModel), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateUsefulLinksSettings([FromBody] UsefulLinkSettingsViewModel input)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Update))
        {
            return ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403);
        }

        // Loads the complete settings set and writes it back whole, so every other group is saved
        // with its current stored values.
        var allSettings = _settingsService.GetAllSettings();
        // Stored as lowercase text: true becomes "True" from ToString and then "true".
        allSettings.Useful.Settings.Enabled.Value = input.Enabled.ToString().ToLower();
        _settingsService.UpdateSettings(allSettings);
        // Echoes the request body rather than re-reading the stored value.
        return Ok(input);
    }

    [HttpGet]
    [ActionName("settings/smtp")]
    [ProducesResponseType(typeof(EnabledResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetSMTPSettings()
    {
        // Returns only whether SMTP is enabled, wrapped in an EnabledResponse.
        if (!await _accessService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Read))
        {
            return ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403);
        }

        var settings = _settingsService.GetSettingsByGroup<SMTPSettings>();
        return Ok(new EnabledResponse
        {
            Enabled = settings.Enabled.GetValue<bool>()
        });
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level bearer requirement, because the login page needs
    /// this data before anyone has signed in.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [ActionName("settings/login")]
    [ProducesResponseType(typeof(LoginPageSettingsViewModel), 200)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetSettingsAsync()
    {
        // Only active OpenID connectors are listed, since they become the sign-in options on the
        // login page.
        var openIdSettingsOp = await _openIdConnectorService.GetActiveConnectorsAsync();
        // Exception and NotFound both give an empty list, and any other non-success status throws.
        // The empty list for Exception is discarded by the early return below.
        var openIdConnectorsSettings = openIdSettingsOp.Status switch
        {
            StatusOperation.Exception => new(),
            StatusOperation.NotFound => new List<OpenIdConnectorSettingViewModel>(),
            StatusOperation.Success => _mapper.Map<List<OpenIdConnectorSettingViewModel>>(
                openIdSettingsOp.Result),
            _ => throw new ArgumentOutOfRangeException()
        };

        // An OpenID lookup failure ends the request with an error body that sets no status code.
        if (openIdSettingsOp.Status == StatusOperation.Exception)
            return new JsonResult(new ErrorResponse(openIdSettingsOp.Exception.Message));

        // Fallbacks used when a settings group cannot be read: AD login off, slider shown, no
        // helper text.
        var ldapAuthSettingEnabled = false;
        var sliderSettingsDisplayed = true;
        var helperText = string.Empty;
        // Each settings group is read in its own try block, so a failure in one is logged and does
        // not discard the values from the other.
        try
        {
            ldapAuthSettingEnabled =
                _settingsService.GetSettingsByGroup<AdLoginSettings>().EnableAdLogin.GetValue<bool>();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception was occured while getting AD Login settings data");
        }

        try
        {
            var loginPageSettings = _settingsService.GetSettingsByGroup<LoginPageSettings>();

            sliderSettingsDisplayed = loginPageSettings.DisplaySlider.GetValue<bool>();
            // A null helper text is turned into an empty string, so clients always receive a
            // string.
            helperText = loginPageSettings.HelperText.Value ?? string.Empty;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception was occured while getting login page settings data");
        }

        // ScopeProfileOnly comes from the OpenID options captured at construction rather than from
        // the settings service.
        var settingsViewModel = new LoginPageSettingsViewModel
        {
            OpenIdSettings = openIdConnectorsSettings,
            ScopeProfileOnly = _openIdSettings.ScopeProfileOnly,
            AdSettings = new AdSettingsViewModel { UseAdAuth = ldapAuthSettingEnabled },
            SliderSettings = new SliderSettingsViewModel { IsDisplayed = sliderSettingsDisplayed },
            TextSettings = new TextSettingsViewModel { HelperText = helperText }
        };


        return Ok(settingsViewModel);
    }
}
