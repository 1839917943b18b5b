/*
 * Serves HTTP endpoints that list, read, create, edit and delete filter bookmarks stored under an
 * application. Each action loads bookmarks through the bookmark service using a repository filter.
 * It resolves the caller's user id from the identity name and builds view models, taking filter
 * details from the dimension filter service and owner names from the users service. Application
 * ids arriving from clients go through the application repository to reach the internal int Id
 * that bookmarks are filtered by. Edit and delete share one permission rule in
 * CheckPermissionsAsync, while a single read only blocks other users' personal bookmarks.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.FilterBookmark;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action reads User.Identity!.Name with the null-forgiving operator, so each assumes a
/// Bearer-authenticated caller whose identity carries a name.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/filters")]
public sealed class FiltersApiController : ControllerBase
{
  /// <summary>
  /// Used only when creating a bookmark, to look up the name of its dashboard.
  /// </summary>
  private readonly ZaldeTecDatabaseContext _db;
  private readonly UsersService _usersService;
  private readonly IStringLocalizer<FiltersApiController> _localizer;
  private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
  /// <summary>
  /// Consulted only by CheckPermissionsAsync, for the access check on shared bookmarks.
  /// </summary>
  private readonly ResourceService _resourceService;
  private readonly IFilterBookmarkServices _bookmarkServices;
  private readonly IDimensionFilterService _dimensionFilterService;
  /// <summary>
  /// Maps the application id a client sends to the stored application and its internal Id, and maps
  /// an internal id back for responses.
  /// </summary>
  private readonly IApplicationRepository _appRepo;

  public FiltersApiController(ZaldeTecDatabaseContext db,
    UsersService usersService, 
    IStringLocalizer<FiltersApiController> localizer, 
    IStringLocalizer<SharedResource> sharedLocalizer,
    ResourceService resourceService,
    IFilterBookmarkServices bookmarkServices,
    IDimensionFilterService dimensionFilterService, 
    IApplicationRepository appRepo)
  {
    _db = db;
    _usersService = usersService;
    _localizer = localizer;
    _sharedLocalizer = sharedLocalizer;
    _resourceService = resourceService;
    _bookmarkServices = bookmarkServices;
    _dimensionFilterService = dimensionFilterService;
    _appRepo = appRepo;
  }


  [HttpGet("bookmarks/{applicationId}")]
  [TicketUser]
  [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
  [ApiTypeDescription(ApiAccessType.Private)]
  public async Task<IActionResult> GetAllFilters([FromRoute] Guid applicationId, CancellationToken cToken)
  {
    // The route Guid is resolved first because bookmarks are filtered by the application's
    // internal int Id, not by the Guid.
    var application = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);
    if (application == null)
    {
      return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);
    }

    // Analytical notes are excluded, so only regular filter bookmarks of this application are
    // listed.
    var bookmarkOperationFilter = new FilterBookmarksRepositoryFilter
    {
      ApplicationId = new PropertyFilter<int> { Equal = application.Id },
      IsAnalyticalNote = new PropertyFilter<bool> { Equal = false }
    };

    var operationGetAllBookmarks = await _bookmarkServices.GetAllWhereAsync(bookmarkOperationFilter, default);

    var bookmarks = new List<FilterBookmarksViewModel>();

    // A null result leaves the list empty, and the response then holds two empty collections.
    if (operationGetAllBookmarks.Result != null)
    {
      foreach (var item in operationGetAllBookmarks.Result)
      {
        // Each bookmark costs two further awaited service calls, one for the owner name and one
        // for its filters, so N bookmarks mean 2N sequential calls.
        var bookmark = new FilterBookmarksViewModel()
        {
          Id = item.Id,
          Name = item.Name,
          Description = item.Description,
          DashboardId = item.DashboardId,
          DashboardName = item.DashboardName,
          IsPublic = item.Type == DirectoryType.Shared,
          DateCreated = item.DateCreated,
          DateModified = item.DateModified,
          ModifiedBy = item.ModifiedBy,
          Owner = await _usersService.GetUserName(item.OwnerId),
          Filters = (await _dimensionFilterService.GetFilterAsync(item.FilterIdList.ToArray(), default)).Result.MapToDataFilterDataConfigItem()
        };
        bookmarks.Add(bookmark);
      }
    }

    // Shared gets every shared bookmark whatever its owner. Personal keeps only those whose
    // resolved owner name equals the caller's identity name under ordinal comparison, so "alice"
    // does not match "Alice". Other users' personal bookmarks are dropped.
    var data = new ListFilterBookmarkViewModel
    {
      Shared = bookmarks.Where(x => x.IsPublic).ToList(),
      Personal = bookmarks.Where(x => !x.IsPublic && string.Equals(x.Owner, User.Identity!.Name, StringComparison.Ordinal)).ToList()
    };

    return Ok(data);
  }

  [HttpGet("bookmark/{id:int}")]
  [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
  [ApiTypeDescription(ApiAccessType.Private)]
  public async Task<IActionResult> GetBookmark([FromRoute] int id)
  {
    var filter = new FilterBookmarksRepositoryFilter
    {
      FilterBookmarkId = new PropertyFilter<int> { Equal = id }
    };

    var operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(filter, default);
    // Only the ObjectNotExist status is treated as missing; in every other case the first element
    // of Result is read below.
    if (operationGetBookmark.Status == Core.Operations.StatusOperation.ObjectNotExist)
    {
      return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);
    }

    // The caller's user id is what gets compared with the bookmark's OwnerId; the identity name is
    // not compared directly.
    var userId = await _usersService.GetUserIdByName(User.Identity!.Name!);

    var bookmark = operationGetBookmark.Result[0];
    // Only personal bookmarks owned by someone else are refused here, so any authenticated caller
    // can read a shared bookmark by id.
    if (bookmark.Type == DirectoryType.Personal && !string.Equals(bookmark.OwnerId, userId, StringComparison.Ordinal))
    {
      return ResponseHelper.ErrorResponse(_localizer["AccessDenied"], 403);
    }

    var viewModel = new FilterBookmarksViewModel
    {
      Name = bookmark.Name,
      Description = bookmark.Description,
      DashboardId = bookmark.DashboardId,
      DashboardName = bookmark.DashboardName,
      IsPublic = bookmark.Type == DirectoryType.Shared,
      Filters = (await _dimensionFilterService.GetFilterAsync(bookmark.FilterIdList.ToArray(), default)).Result.MapToDataFilterDataConfigItem(),
      DateCreated = bookmark.DateCreated,
      DateModified = bookmark.DateModified,
      Owner = await _usersService.GetUserName(bookmark.OwnerId),
      ModifiedBy = bookmark.ModifiedBy
    };

    return Ok(viewModel);
  }

  [HttpPost("bookmark")]
  [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 200)]
  [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
  [ApiTypeDescription(ApiAccessType.Private)]
  public async Task<IActionResult> CreateBookmark([FromBody] FilterBookmarkCreateViewModel bookmark, CancellationToken cToken)
  {
    var appForBookmark = await _appRepo.GetAppOrDefaultAsync(bookmark.ApplicationId, cToken);
    if (appForBookmark == null)
    {
      return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);
    }

    // All bookmarks of the application are loaded, with no analytical-note filter, so a new name
    // must differ from notes as well. The name check is ordinal, so names that differ only in case
    // are allowed.
    var operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(new FilterBookmarksRepositoryFilter
    {
      ApplicationId = new PropertyFilter<int> { Equal = appForBookmark.Id }
    }, default);
    if (operationGetBookmark.Status != Core.Operations.StatusOperation.ObjectNotExist && operationGetBookmark.Result.Exists(b => string.Equals(b.Name, bookmark.Name, StringComparison.Ordinal)))
    {
      Response.StatusCode = 400;
      return ResponseHelper.ErrorResponse(_localizer["BookmarkAlreadyExist", bookmark.Name!], 400);
    }

    var userId = await _usersService.GetUserIdByName(User.Identity!.Name!);

    // The caller's user id is handed to the service as the owner of the new bookmark.
    var operationCreateBookmark = await _bookmarkServices.CreateFilterBookmarkAsync(bookmark, userId, default);
    var createBookmarkOperationResult = operationCreateBookmark.Result;

    string? dashName = null;
    // The dashboard name is looked up only when a DashboardId was supplied; otherwise
    // DashboardName stays null in the response.
    if (bookmark.DashboardId != null)
    {
      var dashboard = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == bookmark.DashboardId);
      dashName = dashboard!.Name;
    }

    var operationGetFilters = await _dimensionFilterService.GetFilterAsync(createBookmarkOperationResult.FilterIdList.ToArray(), default);

    // The response reports the application by its external id, resolved from the created
    // bookmark's internal ApplicationId.
    var appExId = await _appRepo.GetAppExternalIdOrNullAsync(createBookmarkOperationResult.ApplicationId, cToken);
    if (appExId == null)
    {
      return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);
    }

    var response = new FilterBookmarkCreateResponse
    {
      Id = createBookmarkOperationResult.Id,
      DashboardName = dashName,
      Description = createBookmarkOperationResult.Description,
      DashboardId = createBookmarkOperationResult.DashboardId,
      Filters = operationGetFilters.Result.MapToDataFilterDataConfigItem(),
      Name = createBookmarkOperationResult.Name,
      Type = createBookmarkOperationResult.Type,
      ApplicationId = appExId.Value,
      IsHidden = createBookmarkOperationResult.IsHidden
    };
    // The bookmark sits inside a data envelope with type "FilterBookmark", next to a localized
    // success message; EditBookmark uses the same shape.
    return Ok(new
    {
      message = _localizer["BookmarkWasCreatedSuccessfully"].ToString(),
      data = new
      {
        type = "FilterBookmark",
        filterBookmark = response
      }
    });
  }

  [HttpPut("bookmark/{id:int}")]
  [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
  [ApiTypeDescription(ApiAccessType.Private)]
  public async Task<IActionResult> EditBookmark([FromBody] EditFilterBookmarkViewModel bookmarkEdit, [FromRoute] int id)
  {
    var operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(new FilterBookmarksRepositoryFilter
    {
      FilterBookmarkId = new PropertyFilter<int> { Equal = id }
    }, default);
    if (operationGetBookmark.Status == Core.Operations.StatusOperation.ObjectNotExist)
    {
      return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);
    }

    var userId = await _usersService.GetUserIdByName(User.Identity!.Name!);

    var bookmark = operationGetBookmark.Result[0];

    // Edits go through the same ownership and access rule as deletion, and a refusal falls through
    // to the 403 below.
    if (await CheckPermissionsAsync(bookmark, userId))
    {
      // Only name, description, visibility and the hidden flag change; dashboard and filter ids
      // keep their stored values.
      bookmark.Name = bookmarkEdit.Name;
      bookmark.Description = bookmarkEdit.Description;
      // IsPublic true maps to Shared and false to Personal, which moves the bookmark between the
      // two lists GetAllFilters returns.
      bookmark.Type = bookmarkEdit.IsPublic ? DirectoryType.Shared : DirectoryType.Personal;
      bookmark.IsHidden = bookmarkEdit.IsHidden;

      var operationUpdate = await _bookmarkServices.UpdateFilterBookmarkAsync(bookmark, default);
      var viewModel = new FilterBookmarksViewModel
      {
        Id = operationUpdate.Result.Id,
        Name = operationUpdate.Result.Name,
        Description = operationUpdate.Result.Description,
        DashboardId = operationUpdate.Result.DashboardId,
        DashboardName = operationUpdate.Result.DashboardName,
        IsPublic = operationUpdate.Result.Type == DirectoryType.Shared,
        DateCreated = operationUpdate.Result.DateCreated,
        DateModified = operationUpdate.Result.DateModified,
        ModifiedBy = operationUpdate.Result.ModifiedBy
      };
      return Ok(new { message = _localizer["BookmarkWasEditSuccessfully"].ToString(), data = new { type = "FilterBookmark", filterBookmark = viewModel } });
    }

    return ResponseHelper.ErrorResponse(_localizer["NotHavePermissionToEditBookmark"], 403);
  }

  [HttpDelete("bookmark/{id:int}")]
  [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
  [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
  [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
  [ApiTypeDescription(ApiAccessType.Private)]
  public async Task<IActionResult> DeleteBookmark([FromRoute] int id)
  {
    var operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(new FilterBookmarksRepositoryFilter
    {
      FilterBookmarkId = new PropertyFilter<int> { Equal = id }
    }, default);
    if (operationGetBookmark.Status == Core.Operations.StatusOperation.ObjectNotExist)
    {
      return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);
    }

    var userId = await _usersService.GetUserIdByName(User.Identity!.Name!);

    // Deletion is allowed under the same rule as editing; the first matching bookmark is passed
    // both to the check and to the delete call.
    if (await CheckPermissionsAsync(operationGetBookmark.Result[0], userId))
    {
      await _bookmarkServices.DeleteFilterBookmarkAsync(operationGetBookmark.Result[0], default);
      return ResponseHelper.SuccessResponse(_localizer["BookmarkWasDeletedSuccessfully"]);
    }

    return ResponseHelper.ErrorResponse(_localizer["NotHavePermissionToDeleteBookmark"], 403);
  }


  /// <summary>
  /// The ownerId argument is the caller's user id. A personal bookmark passes only when it equals
  /// the stored OwnerId (ordinal). A shared bookmark passes only when the caller has Update access
  /// to the application resource keyed by the bookmark's internal ApplicationId as a string; for
  /// example, ApplicationId 42 is checked as "42". Any other type returns false. The resource check
  /// runs only for shared bookmarks, because the right side of || is evaluated only when the
  /// personal test fails.
  /// </summary>
  private async Task<bool> CheckPermissionsAsync(Repositories.RepositoryModel.FilterBookmarksRepositoryModel bookmark, string ownerId)
  {
    return (bookmark.Type == DirectoryType.Personal && string.Equals(bookmark.OwnerId, ownerId, StringComparison.Ordinal)) ||
           (bookmark.Type == DirectoryType.Shared && await _resourceService.IsResourceAccessible(User, ResourceType.Application, bookmark.ApplicationId.ToString()!, ZaldeTecOperations.Update));
  }
}
