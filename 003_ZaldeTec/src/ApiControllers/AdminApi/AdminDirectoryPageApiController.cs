/*
 * Exposes admin endpoints for directories: reading the communities and applications linked to one
 * directory, paged directory lists, and creating, updating and deleting directories. Every action
 * makes one call on DirectoriesService and switches on the returned StatusOperation to choose the
 * HTTP response, mapping results to view models with AutoMapper. Create, update and single delete
 * also write audit records for each handled outcome before responding. No state is shared between
 * requests beyond the injected services.
 */
using System.Net.Mime;
using AutoMapper;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Net.Http.Headers;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Directory.AdminPageViewModels;
using StatusOperation = ZaldeTec.Core.Operations.StatusOperation;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Request bodies may be JSON or multipart form data, and every action needs a JWT bearer token
/// that passes the blocked-token check.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Consumes(MediaTypeNames.Application.Json,
    MediaTypeNames.Multipart.FormData)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Admin Directory API")]
public sealed class AdminDirectoryPageApiController : Controller
{
    /// <summary>
    /// Held as the concrete service type rather than an interface; each action's response depends
    /// entirely on the Status, Result and Exception it returns.
    /// </summary>
    private readonly DirectoriesService _directoriesService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Directory-specific messages (not found, created, edited, deleted) are resolved through the
    /// resources of DirectoriesApiController. Access-denied texts come from the shared resource
    /// instead.
    /// </summary>
    private readonly IStringLocalizer<DirectoriesApiController> _localizer;
    private readonly IMapper _mapper;
    /// <summary>
    /// Writes event audit records for the create, update and single delete outcomes, plus a
    /// security audit record for a successful create. The read actions and bulk delete write none.
    /// </summary>
    private readonly IAuditService _auditService;

    public AdminDirectoryPageApiController(DirectoriesService directoriesService,
       IStringLocalizer<SharedResource> localizerShared,
       [NotNull] IStringLocalizer<DirectoriesApiController> localizer, IMapper mapper, IAuditService auditService)
    {
        _directoriesService = directoriesService;
        _localizerShared = localizerShared;
        _localizer = localizer;
        _mapper = mapper;
        _auditService = auditService;
    }

    #region GET

    /// <summary>
    /// Получить связанные с папкой комьюнити и приложения
    /// </summary>
    /// <param name="id">ID папки</param>
    /// <returns></returns>
    [HttpGet("admin/directory/{id}")]
    [ProducesResponseType(typeof(AdminDirectoryRelatedViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDirectoryAsync([FromRoute] int id)
    {
        // Access is decided inside the service, which reports AccessDenied through its status.
        // NotFound gives 404 with the directory-specific message, and Exception gives 400 with the
        // exception's text.
        var result = await _directoriesService.GetAdminDirectoryRelatedAsync(id);

        return result.Status switch
        {
            StatusOperation.Success => Ok(_mapper.Map<AdminDirectoryRelatedViewModel>(result.Result)),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"], StatusCodes.Status404NotFound),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message, null)),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }


    /// <summary>
    /// Получить все папки
    /// </summary>
    /// <returns></returns>
    [HttpPost("admin/directories")]
    [ProducesResponseType(typeof(PagedList<AdminPageDirectoryViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPagedAllDirectoriesAsync([FromBody] DirectoryPageRequest request, CancellationToken cancellationToken = default)
    {
        // The caller supplies the whole page request, including ordering and filters, and it
        // reaches the service unchanged. The switch has no NotFound arm, so that status would
        // throw ArgumentOutOfRangeException.
        var result = await _directoriesService.GetPagedAllDirectoriesAsync(request, cancellationToken);

        return result.Status switch
        {
            StatusOperation.Success => Ok(_mapper.Map<PagedList<AdminPageDirectoryViewModel>>(result.Result)),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                StatusCodes.Status403Forbidden),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message, null)),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
    /// <summary>
    /// Получить все папки постранично
    /// </summary>
    /// <returns></returns>
    [HttpGet("admin/directories")]
    [ProducesResponseType(typeof(PagedList<AdminPageDirectoryViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPagedAllDirectoriesAsync(int countOnPage, int page, bool isPersonal, string searchText = null, CancellationToken cancellationToken = default)
    {
        // The query-string variant filters only on the personal flag, through an equality filter.
        // For example, isPersonal=false asks for directories whose IsPersonal equals false.
        var filter = new DirectoryFilter
        {
            IsPersonal = new PropertyFilter<bool>
            {
                Equal = isPersonal
            }
        };
        
        // Page comes before countOnPage in this constructor. For example, GET
        // ?countOnPage=20&page=3&isPersonal=true builds DirectoryPageRequest(3, 20, null, [],
        // filter): the search text is null when omitted, and the ordering is always empty here.
        var request = new DirectoryPageRequest(page, countOnPage, searchText, Array.Empty<DirectoryOrdering>(), filter);
        
        var result = await _directoriesService.GetPagedAllDirectoriesAsync(request, cancellationToken);

        return result.Status switch
        {
            StatusOperation.Success => Ok(_mapper.Map<PagedList<AdminPageDirectoryViewModel>>(result.Result)),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                StatusCodes.Status403Forbidden),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message, null)),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
    #endregion

    #region POST
    /// <summary>
    /// Creates a directory from the name and description in the body. On success the response wraps
    /// the created directory mapped to DirectoryExportViewModel.
    /// </summary>
    [HttpPost("admin/directory")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDirectoryAsync([FromBody] DirectoryViewModel directory)
    {
        // Only Name and Description are taken from the view model; the service also receives the
        // caller's ClaimsPrincipal.
        var result = await _directoriesService.CreateDirectoryAsync(User, directory.Name, directory.Description);
        
        switch (result.Status)
        {
            case StatusOperation.Success:
                // The security record lists the name as its only changed parameter and uses the
                // new directory's id. It can therefore only be written once the service has
                // produced result.Result.
                var changedParameterRecords = new List<ChangedParameterRecord>()
                {
                    new () { ParameterName = "Name", Value = directory.Name }
                };

                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.DirectoryCreated,
                    ImportanceLevel.Info,
                    "Directory",
                    directory.Name,
                    result.Result.Id.ToString(),
                    changedParameterRecords,
                    "Success",
                    "Directory was created"
                    );

                // A second, event-level record is written for the same creation. Both audits are
                // awaited before the 200 response is built, so an exception thrown while auditing
                // propagates instead of a success response.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create, 
                    "directory", 
                    directory.Name, 
                    result.Result.Id,
                    "Success",
                    "Directory was created");

                return Ok(new SuccessWithDataResponse<DirectoryExportViewModel>(_localizer["DirectoryWasCreatedSuccessfully"].ToString(),"Directory", _mapper.Map<DirectoryExportViewModel>(result.Result)));
            
            case StatusOperation.Exception:
                // Only a duplicate name is turned into a response: it is audited with id 0,
                // because nothing was created, and then answered with 400. Any other exception
                // type throws NotImplementedException.
                switch (result.Exception)
                {
                    case DirectoryWithNameAlreadyExistsException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Create, 
                            "directory", directory.Name, 
                            0, 
                            "Failed",
                            "Directory with the same name already exists");

                        return ResponseHelper.ErrorResponse(_localizer["DirectoryWithTheSameNameAlreadyExists"].ToString(), StatusCodes.Status400BadRequest);
                    default:
                        throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }
            
            // NotFound is not handled for creation and throws rather than returning a response.
            case StatusOperation.NotFound:
                throw new NotImplementedException("Not all possible statuses in the answer of the operation are described in the condition.");
            case StatusOperation.AccessDenied:
                // A denied creation is audited with the requested name and id 0, since no
                // directory exists to reference.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create, 
                    "directory", 
                    directory.Name, 
                    0,
                    "Failed",
                    "AccessDenied");

                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    #endregion

    #region UPDATE

    /// <summary>
    /// Обновить метаданные папки по ID
    /// </summary>
    /// <param name="directoryViewModel"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPut("admin/directory/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateDirectoryMetadataAsync([FromBody] DirectoryViewModel directoryViewModel, [FromRoute] int id)
    {
        // The name and description from the body are sent as the new metadata, together with the
        // route id, the caller and isAdminApi set to true.
        var result = await _directoriesService.UpdateDirectoryAsync(User, id, directoryViewModel.Name, directoryViewModel.Description, isAdminApi: true);
        
        switch (result.Status)
        {
            case StatusOperation.NotFound:
                // No directory was found, so the audit takes the name from the request body and
                // the id from the route.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Update, 
                    "directory", 
                    directoryViewModel.Name, 
                    id,
                    "Failed",
                    "Directory is not found"
                    );

                return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(), StatusCodes.Status404NotFound);
            
            case StatusOperation.AccessDenied:
                // This branch reads Name and Id from result.Result, so it depends on the service
                // returning the existing directory together with the AccessDenied status.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Update, 
                    "directory", 
                    result.Result.Name, 
                    result.Result.Id, 
                    "Failed",
                    "AccessDenied"
                    );

                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            
            case StatusOperation.Exception:
                switch (result.Exception)
                {
                    // The exception carries the personal directory, whose name and id go into the
                    // audit before a 403 is returned. Other exception types throw
                    // NotImplementedException.
                    case PersonalDirectoriesAreForbiddenForModificationException personalDirectoriesAreForbiddenForModification:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Update, 
                            "directory", 
                            personalDirectoriesAreForbiddenForModification.Directory.Name, 
                            personalDirectoriesAreForbiddenForModification.Directory.Id,
                            "Failed",
                            "Personal directories are forbidden for modification"
                            );

                        return ResponseHelper.ErrorResponse(_localizerShared["PersonalDirectoriesAreForbiddenForModification"].ToString(), StatusCodes.Status403Forbidden);
                    default:
                        throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }
            
            case StatusOperation.Success:
                // The audit takes the name and id from the service result rather than from the
                // request body.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Update, 
                    "directory", 
                    result.Result.Name, 
                    result.Result.Id, 
                    "Success",
                    "Directory was edited");

                return Ok(new SuccessWithDataResponse<DirectoryExportViewModel>(_localizer["DirectoryWasEditedSuccessfully"].ToString(), "Directory", _mapper.Map<DirectoryExportViewModel>(result.Result)));
            
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    /// <summary>
	/// Удалить папку
	/// </summary>
	/// <returns></returns>
	[HttpDelete("admin/directory/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
    [CommunityAccess]
    [Obsolete("Использовать BulkDeleteDirectoriesAsync")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteDirectoryAsync([FromRoute] int id)
    {
        // Follows the same shape as the update: one service call, an audit record for each handled
        // outcome, then the response. The third argument is passed as true.
        var result = await _directoriesService.DeleteDirectoryAsync(User, id, true);
        switch (result.Status)
        {
            case StatusOperation.Success:
                // The audit reads the name and id from result.Result, so it relies on the service
                // returning the directory even after deleting it.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Delete, 
                    "directory", 
                    result.Result.Name, 
                    result.Result.Id,
                    "Success",
                    "Directory was deleted");

                return ResponseHelper.SuccessResponse(_localizer["DirectoryWasDeletedSuccessfully"].ToString());
            
            case StatusOperation.NotFound:
                // The name is logged as null because only the route id is known when nothing was
                // found.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Delete, 
                    "directory", 
                    null, 
                    id,
                    "Failed",
                    "Directory is not found"
                    );

                return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(), StatusCodes.Status404NotFound);
            
            case StatusOperation.AccessDenied:
                // As in the update, this branch needs the service to supply the directory in
                // result.Result alongside AccessDenied.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Delete, 
                    "directory", 
                    result.Result.Name,
                    result.Result.Id,
                    "Failed",
                    "AccessDenied");

                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            
            case StatusOperation.Exception:
                switch (result.Exception)
                {
                    // Deleting a personal directory is audited with that directory's name and id
                    // and answered with 403; any other exception throws NotImplementedException.
                    case PersonalDirectoriesAreForbiddenForModificationException personalDirectoriesAreForbiddenForModification:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Delete, 
                            "directory", 
                            personalDirectoriesAreForbiddenForModification.Directory.Name, 
                            personalDirectoriesAreForbiddenForModification.Directory.Id,
                            "Failed",
                            "Personal directories are forbidden for modification"
                            );

                        return ResponseHelper.ErrorResponse(_localizerShared["PersonalDirectoriesAreForbiddenForModification"].ToString(), StatusCodes.Status403Forbidden);
                    default:
                        throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    
    /// <summary>
    /// Bulk Удалить папки
    /// </summary>
    /// <returns></returns>
    [HttpPost("admin/directories/delete")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> BulkDeleteDirectoriesAsync([FromBody] BulkDeleteDirectoriesRequestModel request)
    {
        // Only the id list reaches the service; no user principal is passed and no audit record is
        // written. Success returns one message for the whole batch.
        var result = await _directoriesService.BulkDeleteDirectoriesAsync(request.DirectoriesIds);
        // Here the personal-directory message is looked up in the directory-specific localizer,
        // whereas the single update and delete take it from the shared resource. Any other
        // exception becomes 400 with its message instead of throwing.
        return result.Status switch
        {
            StatusOperation.Success => ResponseHelper.SuccessResponse(_localizer["AllDirectoriesWasDeletedSuccessfully"].ToString()),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden),
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(), StatusCodes.Status404NotFound),
            StatusOperation.Exception => result.Exception switch
            {
                PersonalDirectoriesAreForbiddenForModificationException => ResponseHelper.ErrorResponse(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString(), StatusCodes.Status403Forbidden),
                _ => BadRequest(new ErrorResponse(result.Exception.Message, null))
            },
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
    #endregion
}
