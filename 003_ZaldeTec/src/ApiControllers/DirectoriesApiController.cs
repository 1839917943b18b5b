/*
 * Exposes directory listing, lookup, editing and deletion as JSON endpoints under api/v0 for
 * callers authenticated with a Bearer token. Each action passes the current User principal, plus
 * route or body values, to DirectoriesService. It then switches on the returned StatusOperation to
 * choose a localized message and an HTTP status. Successful payloads are converted from service
 * DTOs to view models through AutoMapper. The update and delete actions also write audit records
 * through AuditService: on failures, and for delete also on success. The directory name and id in
 * each record come from the result, the request or the service exception, depending on which one
 * holds them.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Services;
using ZaldeTec.SystemAuxiliary;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Directory;


namespace ZaldeTec.ApiControllers;

/// <summary>
/// Directories API.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Directories API")]
[ApiController]
public sealed class DirectoriesApiController : ControllerBase
{
    //===========================================================================================
    #region Constructor and fields

    /// <summary>
    /// Directories API.
    /// </summary>
    public DirectoriesApiController(DirectoriesService directoriesService,
        IMapper mapper,
        IStringLocalizer<DirectoriesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        AuditService auditService)
    {
        // Dependencies arrive through ASP.NET Core dependency injection and are only stored here;
        // every action reads them through the fields below.
        _directoriesService = directoriesService;
        _mapper = mapper;
        _localizer = localizer;
        _localizerShared = localizerShared;
        _auditService = auditService;
    }

    /// <summary>
    /// Performs directory queries and changes and reports each outcome as an operation result
    /// carrying a Status, a Result and, for failures, an Exception.
    /// </summary>
    private readonly DirectoriesService _directoriesService;
    /// <summary>
    /// Converts service DTOs into the view models sent back to the client.
    /// </summary>
    private readonly IMapper _mapper;
    /// <summary>
    /// Messages specific to this controller, such as not-found and success texts, looked up by
    /// resource key.
    /// </summary>
    private readonly IStringLocalizer<DirectoriesApiController> _localizer;
    /// <summary>
    /// Shared messages; only the AccessDenied key is read in this controller.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Writes audit records for update and delete attempts; the read endpoints never call it.
    /// </summary>
    private readonly AuditService _auditService;

    #endregion
    //===========================================================================================

    /// <summary>
    /// Gets directories.
    /// </summary>
    [HttpGet]
    [ActionName("directories")]
    public async Task<IActionResult> GetDirectories()
    {
        // User is the principal built from the Bearer token and is handed to the service
        // unchanged.
        var operationResult = await _directoriesService.GetDirectoriesAsync(User);
        // The result status is not inspected. Each DirectoryDTO is mapped to
        // DirectoryExportViewModel and returned with the default 200 status, so an empty sequence
        // becomes an empty JSON array.
        return new JsonResult(_mapper.Map<IEnumerable<DirectoryDTO>, IEnumerable<DirectoryExportViewModel>>(operationResult.Result));
    }
    //------------------------------------------------------------------------------------------
    
    /// <summary>
    /// Gets directory data.
    /// </summary>
    /// <param name="id">Directory Id.</param>
    /// <response code="200">Directory data.</response>
    /// <response code="401">Unauhorized user if it is logged out or is't possession of the specified user rule.</response>
    /// <response code="403">User doesn't have permission to get directory.</response>
    [HttpGet]
    [ActionName("directory/{id}")]
    public async Task<IActionResult> GetDirectoryData([FromRoute] int id)
    {
        // The [action] token is replaced by the action name, so the route becomes
        // api/v0/directory/{id}. The PUT and DELETE actions share this template and are told apart
        // by HTTP verb.
        var operationResult = await _directoriesService.GetDirectoryByIdAsync(User, id);
        // Only Success, NotFound and Forbidden are handled here; any other status, Fail included,
        // reaches the default branch and throws out of the action.
        switch (operationResult.Status)
        {
            case StatusOperation.Success: return new JsonResult(_mapper.Map<DirectoryExportViewModel>(operationResult.Result));

            // NotFound replies 404 with the DirectoryIsNotFound message wrapped in
            // ErrorResponseObject.
            case StatusOperation.NotFound: return new JsonResult(new ErrorResponseObject<string>(_localizer["DirectoryIsNotFound"].ToString()))
                { StatusCode = StatusCodes.Status404NotFound };

            // Forbidden replies 403 using the shared AccessDenied text.
            case StatusOperation.Forbidden: return new JsonResult(new ErrorResponseObject<string>(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = StatusCodes.Status403Forbidden };

            default: throw new ArgumentOutOfRangeException();
        }
    }
    //------------------------------------------------------------------------------------------
    
    /// <summary>
    /// Gets user's directories, and their top-level editool elements those can be published.
    /// </summary>
    [HttpGet]
    [ActionName("directories-to-publish")]
    public async Task<IActionResult> GetPublishableDirectories()
    {
        // As in GetDirectories, the status is not checked; each PublishableDirectoryDTO is mapped
        // to PublishableDirectoryViewModel and returned with status 200.
        var operationResult = await _directoriesService.GetPublishableDirectoriesAsync(User);
        return new JsonResult(_mapper.Map<IEnumerable<PublishableDirectoryDTO>, IEnumerable<PublishableDirectoryViewModel>>(operationResult.Result));
    }
    //------------------------------------------------------------------------------------------

    /// <summary>
    /// Changes directory.
    /// </summary>
    /// <param name="directory">Directory DTO.</param>
    /// <param name="id">Directory Id.</param>
    /// <response code="200">Directory changing success</response>
    /// <response code="401">Unauhorized user if it is logged out or is't possession of the specified user rule.</response>
    /// <response code="403">User doesn't have permission to change directory.</response>
    /// <response code="404">Directory with specified Id not found.</response>
    [HttpPut]
    [ActionName("directory/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> ChangeDirectory([FromBody] DirectoryViewModel directory, [FromRoute] int id)
    {
        // Only Name and Description are taken from the body; the directory to change is chosen by
        // the route id, not by anything in the body.
        var operationResult = await _directoriesService.UpdateDirectoryAsync(User, id, directory.Name, directory.Description, false);
        // Success is the only outcome this action does not audit; every failure branch records a
        // Failed Update event before responding.
        switch (operationResult.Status)
        {
            // Wraps the mapped updated directory, a localized message and the label Directory in
            // SuccessWithDataResponse, matching the declared 200 response type.
            case StatusOperation.Success: return new JsonResult(new SuccessWithDataResponse<DirectoryExportViewModel>(
                _localizer["DirectoryWasEditedSuccessfully"].ToString(), "Directory",
                _mapper.Map<DirectoryExportViewModel>(operationResult.Result)));

            case StatusOperation.Fail:
                // A Fail status is handled only when the service exception is
                // PersonalDirectoriesAreForbiddenForModificationException, whose Directory
                // supplies the name and id for the audit record. Any other exception leads to
                // NotImplementedException.
                if (operationResult.Exception is PersonalDirectoriesAreForbiddenForModificationException exception)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "directory",
                        exception.Directory.Name, exception.Directory.Id, "Failed",
                        "Personal directories are forbidden for modification");
                    // This refusal returns 403, the same code as an access denial, but with its
                    // own message.
                    return new JsonResult(new ErrorResponse(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
                        { StatusCode = StatusCodes.Status403Forbidden };
                }
                else
                    throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            case StatusOperation.NotFound:
                // No directory was found, so the audit record uses the name sent in the request
                // body together with the route id.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "directory", directory.Name, id,
                    "Failed", "Directory is not found");
                return new JsonResult(new ErrorResponse(_localizer["DirectoryIsNotFound"].ToString()))
                { StatusCode = StatusCodes.Status404NotFound };

            case StatusOperation.Forbidden:
                // This branch reads operationResult.Result, so the service must return the
                // directory along with a Forbidden status. A null Result would throw
                // NullReferenceException here before any response is written.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "directory", operationResult.Result.Name,
                    operationResult.Result.Id, "Failed", "AccessDenied");
                return new JsonResult(new ErrorResponseObject<string>(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = StatusCodes.Status403Forbidden };

            // Any status not listed above throws.
            default: throw new ArgumentOutOfRangeException();
        }
    }
    //------------------------------------------------------------------------------------------
    
    /// <summary>
    /// Deletes directory.
    /// </summary>
    /// <param name="id">Directory Id.</param>
    /// <response code="200">Directory deleting success</response>
    /// <response code="401">Unauhorized user if it is logged out or is't possession of the specified user rule.</response>
    /// <response code="403">Directory deleting forbidden.</response>
    /// <response code="404">Directory with specified Id not found.</response>
    [HttpDelete]
    [ActionName("directory/{id}")]
    public async Task<JsonResult> DeleteDirectory([FromRoute] int id)
    {
        var operationResult = await _directoriesService.DeleteDirectoryAsync(User, id, false);

        // The branches mirror ChangeDirectory, except that a successful delete is also audited.
        switch (operationResult.Status)
        {
            case StatusOperation.Success:
                // On success the result still holds the deleted directory, so its name is audited
                // together with the route id.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "directory", operationResult.Result.Name, id,
                    "Success", "Directory was deleted");
                // Unlike the other branches, this wraps the message in ResponseObject and sets the
                // 200 status explicitly.
                return new JsonResult(new ResponseObject<string>(_localizer["DirectoryWasDeletedSuccessfully"].ToString())) { StatusCode = 200 };
            
            case StatusOperation.Fail:
                // Same rule as in ChangeDirectory, with Delete as the audited action; other Fail
                // exceptions lead to NotImplementedException.
                if (operationResult.Exception is PersonalDirectoriesAreForbiddenForModificationException exception)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "directory", exception.Directory.Name,
                        exception.Directory.Id, "Failed", "Personal directories are forbidden for modification");
                    return new JsonResult(new ErrorResponseObject<string>(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
                        { StatusCode = 403 };
                }
                else
                    throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            case StatusOperation.NotFound:
                // With no directory loaded, the audit name is null and only the route id
                // identifies the target.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "directory", null, id, "Failed",
                    "Directory is not found");
                return new JsonResult(new ErrorResponseObject<string>(_localizer["DirectoryIsNotFound"].ToString()))
                { StatusCode = 404 };

            case StatusOperation.Forbidden:
                // As in ChangeDirectory, Result must hold the directory on Forbidden, because its
                // name and id are read for the audit record.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "directory", operationResult.Result.Name, operationResult.Result.Id,
                    "Failed", "AccessDenied");
                return new JsonResult(new ErrorResponseObject<string>(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = 403 };

            // Statuses not handled above throw ArgumentOutOfRangeException.
            default: throw new ArgumentOutOfRangeException();
        }
    }
    //------------------------------------------------------------------------------------------
}
