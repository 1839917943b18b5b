/*
 * Exposes admin endpoints to read, list, create, edit and delete directories. Each action forwards
 * to the directories service and turns the returned operation status into an HTTP response. Read
 * and list actions only map DTOs to view models. Create, update and single delete also write an
 * audit record for their success and for each failure they handle, before building the response.
 * Messages come from a shared localizer for access errors and from one keyed to the directories
 * controller for directory messages. Errors of an unrecognised type either throw or fall back to a
 * 400, depending on the action.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Operations;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Directory.AdminPageViewModels;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.Resources;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Ordering;
using ZaldeTec.ViewModels.Repository;
using ZaldeTec.Swagger.Attributes.Events;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Resources.APIControllers.Directories;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Accepts both JSON and multipart form bodies; every action requires a bearer token and must pass
/// the blocked-token check, under routes rooted at api/v0.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json", "multipart/form-data")]
[Produces("application/json")]
[Tags("Admin Directory API")]
[ApiController]
public sealed class AdminDirectoryPageApiController : Controller
{
    private readonly DirectoriesService _directoriesService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Typed to DirectoriesApiController, so this controller reads that controller's resource
    /// strings, such as DirectoryIsNotFound and DirectoryWasCreatedSuccessfully, rather than
    /// keeping its own.
    /// </summary>
    private readonly IStringLocalizer<DirectoriesApiController> _localizer;
    private readonly IMapper _mapper;
    /// <summary>
    /// Receives the audit events written by create, update and the single delete; the read, list
    /// and bulk delete actions write none.
    /// </summary>
    private readonly IAuditService _auditService;

    public AdminDirectoryPageApiController(
        DirectoriesService directoriesService,
        IStringLocalizer<SharedResource> localizerShared,
        IStringLocalizer<DirectoriesApiController> localizer,
        IMapper mapper,
        IAuditService auditService)
    {
        _directoriesService = directoriesService;
        _localizerShared = localizerShared;
        _localizer = localizer;
        _mapper = mapper;
        _auditService = auditService;
    }

    /// <summary>
    /// No page-level access check runs before the service call here, so any 403 comes only from a
    /// Forbidden status returned by the service.
    /// </summary>
    [HttpGet("admin/directory/{id}")]
    [ProducesResponseType(typeof(AdminDirectoryRelatedViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDirectoryAsync([FromRoute] int id)
    {
        IOperationResult<ZaldeTec.DTOs.DirectoriesDTOs.AdminDirectoryRelatedDto> result = await _directoriesService.GetAdminDirectoryRelatedAsync(id);

        switch (result.Status)
        {
            case StatusOperation.Success:
                return Ok(_mapper.Map<AdminDirectoryRelatedViewModel>(result.Result));
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(), StatusCodes.Status404NotFound);
            case StatusOperation.Error:
                return BadRequest(new ErrorResponse(result.Exception.Message));
            default:
                // Any status outside the four handled ones throws ArgumentOutOfRangeException
                // instead of producing a response.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The POST form takes the whole DirectoryPageRequest from the body, so the client sets paging,
    /// search and filters; the GET overload below builds a narrower request from query values. A
    /// NotFound status is not handled and reaches the default branch, which throws.
    /// </summary>
    [HttpPost("admin/directories")]
    [ProducesResponseType(typeof(PagedList<AdminPageDirectoryViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPagedAllDirectoriesAsync([FromBody] DirectoryPageRequest request, CancellationToken cancellationToken = default)
    {
        IOperationResult<PagedList<ZaldeTec.DTOs.DirectoriesDTOs.AdminPageDirectoryDto>> result = await _directoriesService.GetPagedAllDirectoriesAsync(request, cancellationToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
                return Ok(_mapper.Map<PagedList<AdminPageDirectoryViewModel>>(result.Result));
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden);
            case StatusOperation.Error:
                return BadRequest(new ErrorResponse(result.Exception.Message));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    [HttpGet("admin/directories")]
    [ProducesResponseType(typeof(PagedList<AdminPageDirectoryViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPagedAllDirectoriesAsync(int countOnPage, int page, bool isPersonal, string? searchText = null,
        CancellationToken cancellationToken = default)
    {
        // Only the personal flag is filtered, as an exact match: isPersonal=true keeps only
        // directories whose IsPersonal equals true, and false keeps only the rest.
        DirectoryFilter filter = new()
        {
            IsPersonal = new PropertyFilter<bool>()
            {
                Equal = isPersonal
            }
        };

        // Arguments are passed by position as page, countOnPage, searchText, an empty collection,
        // then the filter. Their order must match the constructor's parameters; swapping the first
        // two would turn a request for page 2 of 10 items into page 10 of 2.
        DirectoryPageRequest request = new(page, countOnPage, searchText, [], filter);

        // Both overloads end in the same service call, so they share its status handling and
        // return the same PagedList shape.
        IOperationResult<PagedList<ZaldeTec.DTOs.DirectoriesDTOs.AdminPageDirectoryDto>> result = await _directoriesService.GetPagedAllDirectoriesAsync(request, cancellationToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
                return Ok(_mapper.Map<PagedList<AdminPageDirectoryViewModel>>(result.Result));
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden);
            case StatusOperation.Error:
                return BadRequest(new ErrorResponse(result.Exception.Message));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    [HttpPost("admin/directory")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDirectoryAsync([FromBody] DirectoryViewModel directory)
    {
        // The service receives the current caller's principal along with the new name and
        // description. No other view model fields are passed on.
        IOperationResult<ZaldeTec.DTOs.DirectoriesDTOs.DirectoryDTO> result =
            await _directoriesService.CreateDirectoryAsync(User, directory.Name, directory.Description);

        switch (result.Status)
        {
            case StatusOperation.Success:
                {
                    // Success audits the id of the newly created directory, taken from the result;
                    // the failure branches below log 0 because no directory exists for them.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryCreated, "directory", directory.Name, result.Result.Id,
                        "Success",
                        "Directory was created");

                    return Ok(new SuccessWithDataResponse<DirectoryExportViewModel>(
                        _localizer["DirectoryWasCreatedSuccessfully"].ToString(),
                        "Directory",
                        _mapper.Map<DirectoryExportViewModel>(result.Result)));
                }

            case StatusOperation.Error:
                {
                    // A duplicate name is the only error this action turns into a response (400).
                    // Any other exception type makes the action throw NotImplementedException,
                    // with no audit record written.
                    if (result.Exception is DirectoryWithNameAlreadyExistsException)
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryCreated, "directory", directory.Name, 0,
                            "Failed", "Directory with the same name already exists");

                        return ResponseHelper.ErrorResponse(_localizer["DirectoryWithTheSameNameAlreadyExists"].ToString(),
                            StatusCodes.Status400BadRequest);
                    }

                    throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }

            // NotFound is not handled for creation and throws instead of answering, again with no
            // audit record.
            case StatusOperation.NotFound:
                throw new NotImplementedException("Not all possible statuses in the answer of the operation are described in the condition.");

            case StatusOperation.Forbidden:
                // Forbidden is audited with the submitted name and id 0 before the 403 is
                // returned.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryCreated, "directory", directory.Name, 0,
                    "Failed", "AccessDenied");

                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden);

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    [HttpPut("admin/directory/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateDirectoryMetadataAsync([FromBody] DirectoryViewModel directoryViewModel, [FromRoute] int id)
    {
        // The service gets the caller, the route id and the new name and description; the trailing
        // true is passed in the same position that the single delete also fills with true.
        IOperationResult<ZaldeTec.DTOs.DirectoriesDTOs.DirectoryDTO> result =
            await _directoriesService.UpdateDirectoryAsync(User, id, directoryViewModel.Name, directoryViewModel.Description, true);

        switch (result.Status)
        {
            case StatusOperation.NotFound:
                {
                    // NotFound is audited with the name from the request body and the route id,
                    // because the service returned no directory to read them from.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryUpdated, "directory", directoryViewModel.Name, id,
                        "Failed", "Directory is not found");

                    return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }


            case StatusOperation.Forbidden:
                {
                    // This audit reads the name and id from result.Result, so this branch depends
                    // on the service returning the directory together with a Forbidden status.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryUpdated, "directory", result.Result.Name, result.Result.Id,
                        "Failed", "AccessDenied");

                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }

            case StatusOperation.Error:
                {
                    // Modifying a personal directory surfaces as this exception, whose Directory
                    // property supplies the audit name and id; the response is a 403, not a 400.
                    if (result.Exception is PersonalDirectoriesAreForbiddenForModificationException exception)
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryUpdated, "directory", exception.Directory.Name,
                            exception.Directory.Id,
                            "Failed", "Personal directories are forbidden for modification");

                        return ResponseHelper.ErrorResponse(_localizerShared["PersonalDirectoriesAreForbiddenForModification"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }

                    // Any other error type throws NotImplementedException out of the action, after
                    // no audit record.
                    throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }

            case StatusOperation.Success:
                {
                    // Success audits the name and id from the returned directory, that is the
                    // values as they stand after the update.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryUpdated, "directory", result.Result.Name, result.Result.Id,
                        "Success", "Directory was edited");

                    return Ok(new SuccessWithDataResponse<DirectoryExportViewModel>(
                        _localizer["DirectoryWasEditedSuccessfully"].ToString(),
                        "Directory", _mapper.Map<DirectoryExportViewModel>(result.Result)));
                }

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Marked obsolete, pointing callers to BulkDeleteDirectoriesAsync, yet it still audits each
    /// outcome, which the bulk action does not.
    /// </summary>
    [HttpDelete("admin/directory/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [Obsolete("Использовать BulkDeleteDirectoriesAsync")]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteDirectoryAsync([FromRoute] int id)
    {
        IOperationResult<ZaldeTec.DTOs.DirectoriesDTOs.DirectoryDTO> result = await _directoriesService.DeleteDirectoryAsync(User, id, true);

        switch (result.Status)
        {
            case StatusOperation.Success:
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryDeleted, "directory", result.Result.Name, result.Result.Id,
                        "Success", "Directory was deleted");

                    return ResponseHelper.SuccessResponse(_localizer["DirectoryWasDeletedSuccessfully"].ToString());
                }


            case StatusOperation.NotFound:
                {
                    // The name is logged as null because no directory was found to read it from;
                    // only the route id identifies the target.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryDeleted, "directory", null, id,
                        "Failed", "Directory is not found");

                    return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }


            case StatusOperation.Forbidden:
                {
                    // As in update, the Forbidden audit reads the name and id from result.Result,
                    // so it relies on the service returning the directory with that status.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryDeleted, "directory", result.Result.Name, result.Result.Id,
                        "Failed", "AccessDenied");

                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }

            case StatusOperation.Error:
                {
                    if (result.Exception is PersonalDirectoriesAreForbiddenForModificationException exception)
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.DirectoryDeleted, "directory", exception.Directory.Name,
                            exception.Directory.Id,
                            "Failed", "Personal directories are forbidden for modification");

                        return ResponseHelper.ErrorResponse(_localizerShared["PersonalDirectoriesAreForbiddenForModification"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }

                    // Errors other than the personal-directory one throw NotImplementedException
                    // instead of answering.
                    throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                }

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    [HttpPost("admin/directories/delete")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> BulkDeleteDirectoriesAsync([FromBody] BulkDeleteDirectoriesRequestModel request)
    {
        // Only the id list is passed. Unlike the single delete, no caller principal goes to the
        // service and no audit record is written for any outcome.
        IOperationResult result = await _directoriesService.BulkDeleteDirectoriesAsync(request.DirectoriesIds);

        switch (result.Status)
        {
            case StatusOperation.Success:
                {
                    return ResponseHelper.SuccessResponse(_localizer["AllDirectoriesWasDeletedSuccessfully"].ToString());
                }

            case StatusOperation.Forbidden:
                {
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }
            case StatusOperation.NotFound:
                {
                    return ResponseHelper.ErrorResponse(_localizer["DirectoryIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }
            case StatusOperation.Error:
                {
                    // The personal-directory message is read here from the directory-specific
                    // localizer, while update and the single delete read the same key from the
                    // shared localizer.
                    if (result.Exception is PersonalDirectoriesAreForbiddenForModificationException)
                    {
                        return ResponseHelper.ErrorResponse(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }

                    // Any other error falls back to a 400 with the raw exception message, so
                    // unlike the other write actions this one does not throw on an Error status.
                    return BadRequest(new ErrorResponse(result.Exception.Message));
                }

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
