/*
 * Holds the request handling behind the directory endpoints. Each method asks DirectoriesService
 * to act for the current User, then turns the returned operation status into a JSON response.
 * Success maps the directory through AutoMapper to DirectoryExportViewModel, Error becomes 404
 * with a localized not-found message, and AccessDenied becomes 403. For update and delete, a
 * Failure caused by a personal directory also becomes 403. Update writes an audit record only on
 * failed outcomes, while delete audits both success and failure, and statuses a switch does not
 * cover end in an exception.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Resources;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.Directory;
using System.Net;

namespace ZaldeTec.ApiControllers.Directories;

/// <summary>
/// Abstract, so it cannot be instantiated itself; the derived controller carries the routing and
/// access attributes and calls these methods.
/// </summary>
public abstract class DirectoriesApiControllerBase : ControllerBase
{
    /// <summary>
    /// Resolves directory-specific messages such as DirectoryIsNotFound; the shared localizer below
    /// supplies the AccessDenied text.
    /// </summary>
    private readonly IStringLocalizer<DirectoriesApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly AuditService _auditService;

    /// <summary>
    /// Protected so the derived controller can call the service directly for actions that need none
    /// of the handling below.
    /// </summary>
    protected readonly DirectoriesService DirectoriesService;
    protected readonly IMapper Mapper;

    protected DirectoriesApiControllerBase(DirectoriesService directoriesService, IMapper mapper,
        IStringLocalizer<DirectoriesApiController> localizer, IStringLocalizer<SharedResource> localizerShared, 
        AuditService auditService)
    {
        _localizer = localizer;
        _localizerShared = localizerShared;
        _auditService = auditService;
        DirectoriesService = directoriesService;
        Mapper = mapper;
    }

    public async Task<IActionResult> GetDirectories()
    {
        var directories = await DirectoriesService.GetDirectoriesAsync(User);
        // The operation's Status is not inspected here; its Result collection is mapped element by
        // element to export view models.
        return new JsonResult(Mapper.Map<IEnumerable<DirectoryDTO>, IEnumerable<DirectoryExportViewModel>>(directories.Result));
    }

    public async Task<IActionResult> GetDirectoryData([FromRoute] int id)
    {
        var directory = await DirectoriesService.GetDirectoryByIdAsync(User, id);
        // Any status outside the three listed arms, Failure included, reaches the discard arm and
        // throws ArgumentOutOfRangeException.
        return directory.Status switch
        {
            StatusOperation.Success => new JsonResult(Mapper.Map<DirectoryExportViewModel>(directory.Result)),
            StatusOperation.Error => new JsonResult(new ErrorResponse(_localizer["DirectoryIsNotFound"].ToString()))
                {StatusCode = (int) HttpStatusCode.NotFound},
            StatusOperation.AccessDenied => new JsonResult(
                    new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                {StatusCode = (int) HttpStatusCode.Forbidden},
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public async Task<IActionResult> ChangeDirectory([FromBody] DirectoryViewModel directory, [FromRoute] int id)
    {
        // Only Name and Description are taken from the body; the target id always comes from the
        // route.
        var changeResult = await DirectoriesService.UpdateDirectoryAsync(User, id, directory.Name, directory.Description);

        switch (changeResult.Status)
        {
            case StatusOperation.Success:
                return new JsonResult(
                    new SuccessWithDataResponse<DirectoryExportViewModel>(
                        _localizer["DirectoryWasEditedSuccessfully"].ToString(), "Directory",
                        Mapper.Map<DirectoryExportViewModel>(changeResult.Result)));

            case StatusOperation.Failure:
                // Only the personal-directory exception is translated into a response; any other
                // Failure throws NotImplementedException out of the action.
                if (changeResult.Exception is PersonalDirectoriesAreForbiddenForModificationException personalDirectoryException)
                {
                    // The audit record takes the name and id carried on the exception, which
                    // describe the directory the service refused to modify.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceUpdated,
                        "directory", personalDirectoryException.Directory.Name, personalDirectoryException.Directory.Id,
                        "Failed", "Personal directories are forbidden for modification");

                    return new JsonResult(
                        new ErrorResponse(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
                        { StatusCode = (int)HttpStatusCode.Forbidden };
                }
                throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            case StatusOperation.Error:
                // No directory was found, so the record falls back to the requested name from the
                // body and the id from the route.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceUpdated,
                        "directory", directory.Name, id,
                        "Failed", "Directory is not found");

                return new JsonResult(
                    new ErrorResponse(_localizer["DirectoryIsNotFound"].ToString()))
                { StatusCode = (int)HttpStatusCode.NotFound };

            case StatusOperation.AccessDenied:
                // Reads Name and Id from Result, so the service must return the directory even
                // when it denies access; a null Result here would throw NullReferenceException.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceUpdated,
                        "directory", changeResult.Result.Name, changeResult.Result.Id,
                        "Failed", "AccessDenied");

                return new JsonResult(
                    new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = (int)HttpStatusCode.Forbidden };
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public async Task<JsonResult> DeleteDirectory([FromRoute] int id)
    {
        var deleteResult = await DirectoriesService.DeleteDirectoryAsync(User, id);

        switch (deleteResult.Status)
        {
            case StatusOperation.Success:
                // Success is audited with the name of the deleted directory returned in Result,
                // paired with the route id.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceDeleted, "directory", 
                    deleteResult.Result.Name, id, "Success", "Directory was deleted");

                return new JsonResult(new SuccessResponse(_localizer["DirectoryWasDeletedSuccessfully"].ToString()))
                { StatusCode = (int)HttpStatusCode.OK };

            case StatusOperation.Failure:
                if (deleteResult.Exception is PersonalDirectoriesAreForbiddenForModificationException personalDirectoryException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceDeleted, "directory", 
                        personalDirectoryException.Directory.Name, personalDirectoryException.Directory.Id, "Failed", 
                        "Personal directories are forbidden for modification");

                    return new JsonResult(
                        new ErrorResponse(_localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
                    { StatusCode = (int)HttpStatusCode.Forbidden };
                }

                throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            case StatusOperation.Error:
                // Name is null because only the requested id is known when the directory is
                // missing.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceDeleted, "directory", 
                    null, id, "Failed", "Directory is not found");

                return new JsonResult(
                    new ErrorResponse(_localizer["DirectoryIsNotFound"].ToString()))
                { StatusCode = (int)HttpStatusCode.NotFound };

            case StatusOperation.AccessDenied:
                // As in the update path, a denial must still carry the directory in Result for its
                // name and id.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.ResourceDeleted, "directory", 
                    deleteResult.Result.Name, deleteResult.Result.Id, "Failed", "AccessDenied");

                return new JsonResult(
                    new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                { StatusCode = (int)HttpStatusCode.Forbidden };
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
