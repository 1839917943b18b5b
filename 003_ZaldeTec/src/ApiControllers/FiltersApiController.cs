/*
 * Exposes bearer-authenticated endpoints under api/v0/filters that list, read, create, edit and
 * delete filter bookmarks belonging to an application. Each action loads data through the bookmark
 * service or the application repository, converting between the external application Guid and the
 * internal int Id that bookmark filters use. Results are enriched with owner display names from
 * the users service and filter groups from the dimension filter service before being mapped into
 * view models. Personal bookmarks can be read or changed only by the user whose id matches
 * OwnerId. Shared ones can be read by any caller but changed only by users who pass an
 * application-level Update access check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.FilterBookmark;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Filters Bookmarks API controller
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/filters")]
    [ApiController]
    public sealed class FiltersApiController : ControllerBase
    {
        /// <summary>
        /// Used only in CreateBookmark, to look up the name of the dashboard a new bookmark
        /// references.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly UsersService _usersService;
        private readonly IStringLocalizer<FiltersApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        /// <summary>
        /// Decides edit and delete rights on shared bookmarks through an Update check against the
        /// bookmark's Application, performed in CheckPermissionsAsync.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        
        private readonly IFilterBookmarkServices _bookmarkServices;
        private readonly IDimensionFilterService _dimensionFilterService;
        /// <summary>
        /// Resolves the external application Guid from routes and bodies to the entity whose int Id
        /// the bookmark filters use, and maps the stored int back to a Guid for the create
        /// response.
        /// </summary>
        private readonly IApplicationRepository _appRepo;

        /// <summary>
        /// The constructor only stores the injected dependencies; no work happens until an action
        /// runs.
        /// </summary>
        public FiltersApiController(
            ZaldeTecDatabaseContext db,
            UsersService usersService,
            IStringLocalizer<FiltersApiController> localizer,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IAccessCheckerFacade accessCheckerFacade,
            IFilterBookmarkServices bookmarkServices,
            IDimensionFilterService dimensionFilterService,
            IApplicationRepository appRepo
            )
        {
            _db = db;
            _usersService = usersService;
            _localizer = localizer;
            _sharedLocalizer = sharedLocalizer;
            _accessCheckerFacade = accessCheckerFacade;
            _bookmarkServices = bookmarkServices;
            _dimensionFilterService = dimensionFilterService;
            _appRepo = appRepo;
        }

        // GET: api/v0/filters/bookmarks/{applicationId}
        /// <summary>
        /// получение всех закладок для конкретного приложения
        /// </summary>
        /// <param name="applicationId">id приложения</param>
        /// <response code="200">Закладки были успешно получены</response>
        /// <response code="404">приложение не найдено</response>
        [HttpGet]
        [Route("bookmarks/{applicationId}")]
        [TicketUser]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetAllFilters([FromRoute]Guid applicationId, CancellationToken cToken)
        {
            // The route carries the external Guid, so a null result ends the request with 404
            // before any bookmark query runs.
            var applicationResult = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);
            if (applicationResult == null)
                return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);

            // Filters on the internal application Id and excludes entries flagged as analytical
            // notes, so only plain bookmarks reach the list.
            OperationResult<List<FilterBookmarksRepositoryModel>> operationGetBookmarks = await _bookmarkServices.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    ApplicationId = new PropertyFilter<int> { Equal = applicationResult.Id },
                    IsAnalyticalNote = new PropertyFilter<bool> { Equal = false },
                });

            // Collects every matched bookmark, shared and personal alike; the split into the two
            // response groups happens after the loop.
            var bookmarks = new List<FilterBookmarksViewModel>();
            
            // If the service returns no list, the loop is skipped and the response carries two
            // empty groups.
            if (operationGetBookmarks.Result != null)
                foreach (var item in operationGetBookmarks.Result)
                {
                    // Each bookmark costs two awaited calls made one after another, for the owner
                    // name and the filter groups, so ten bookmarks mean twenty sequential calls.
                    var bookmark = new FilterBookmarksViewModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        Description = item.Description,
                        DashboardId = item.DashboardId,
                        DashboardName = item.DashboardName,
                        IsPublic = item.Type == DirectoryType.Shared,
                        Owner = await _usersService.GetUserName(item.OwnerId),
                        DateCreated = item.DateCreated,
                        DateModified = item.DateModified,
                        ModifiedBy = item.ModifiedBy,
                        Filters = (await _dimensionFilterService.GetFilterAsync(item.FilterIdList.ToArray())).MapToDataFilterDataConfigItem()
                    };

                    bookmarks.Add(bookmark);
                }

            // Shared bookmarks are returned whoever owns them. Personal ones are kept only when
            // the resolved owner name equals the caller's identity name under an ordinal,
            // case-sensitive comparison, so other users' personal bookmarks are dropped.
            var response = new ListFilterBookmarkViewModel
            {
                Shared = bookmarks.Where(x => x.IsPublic).ToList(),
                Personal = bookmarks.Where(x => !x.IsPublic && string.Equals(x.Owner, User.Identity.Name, StringComparison.Ordinal)).ToList()
            };
            return Ok(response);
        }
        //---------------------------------------------------------------------------------------------------------
        // GET: api/v0/filters/bookmark/{id}
        /// <summary>
        /// получение конкретной закладки
        /// </summary>
        /// <param name="id">id закладки</param>
        /// <response code="200">Закладка была успешно получена</response>
        /// <response code="403">не достаточно прав для получения закладки</response>
        /// <response code="404">закладка не найдена</response>
        [HttpGet]
        [Route("bookmark/{id:int}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetBookmark([FromRoute]int id)
        {
            // Looks up by bookmark id alone, with no application constraint, so any bookmark id in
            // the system can be requested here.
            OperationResult<List<FilterBookmarksRepositoryModel>> operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    FilterBookmarkId = new PropertyFilter<int> { Equal = id },
                });

            // Only the NotFound status produces a 404; any other status continues to reading the
            // first element of Result.
            if(operationGetBookmark.Status == StatusOperation.NotFound)
                return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);

            // The current user id is compared against the stored OwnerId. This differs from the
            // list endpoint, which compares display names.
            string currentUserId = await _usersService.GetCurrentUserIdAsync();
            
            // The first element of the id-filtered list is taken as the requested bookmark.
            FilterBookmarksRepositoryModel bookmark = operationGetBookmark.Result[0];
            // Shared bookmarks skip this check entirely. A personal bookmark is returned only when
            // OwnerId equals the caller's id under an ordinal comparison, otherwise the response
            // is 403.
            if (bookmark.Type == DirectoryType.Personal && !string.Equals(bookmark.OwnerId, currentUserId, StringComparison.Ordinal))
                return ResponseHelper.ErrorResponse(_localizer["AccessDenied"], 403);

            // Owner here is the display name resolved from OwnerId, while the access check above
            // used the raw id.
            var bookmarkModel = new FilterBookmarksViewModel
            {
                Name = bookmark.Name,
                Description = bookmark.Description,
                DashboardId = bookmark.DashboardId,
                DashboardName = bookmark.DashboardName,
                IsPublic = bookmark.Type == DirectoryType.Shared,
                Filters = (await _dimensionFilterService.GetFilterAsync(bookmark.FilterIdList.ToArray())).MapToDataFilterDataConfigItem(),
                DateCreated = bookmark.DateCreated,
                DateModified = bookmark.DateModified,
                Owner = await _usersService.GetUserName(bookmark.OwnerId),
                ModifiedBy = bookmark.ModifiedBy
            };
            return Ok(bookmarkModel);
        }
        //---------------------------------------------------------------------------------------------------------
        // POST: api/v0/filters/bookmark
        /// <summary>
        /// создание закладки
        /// </summary>
        /// <param name="bookmark">закладка для создания</param>
        /// <response code="200">Закладка была успешно создана</response>
        /// <response code="400">Закладка с таким именем уже существует</response>
        /// <response code="404">приложение не найдено</response>
        [HttpPost]
        [Route("bookmark")]
        [ProducesResponseType(typeof(ErrorResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateBookmark([FromBody]FilterBookmarkCreateViewModel bookmark, CancellationToken cToken)
        {
            // The application comes from the request body's Guid; a missing application returns
            // 404 before the duplicate-name check.
            var applicationResult = await _appRepo.GetAppOrDefaultAsync(bookmark.ApplicationId, cToken);
            if (applicationResult == null)
                return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);

            // Loads every bookmark of the application, including analytical notes and other users'
            // personal ones, so the name must be unique across all of them.
            OperationResult<List<FilterBookmarksRepositoryModel>> operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    ApplicationId = new PropertyFilter<int> { Equal = applicationResult.Id },
                });

            // Names are matched exactly with ordinal comparison, so "Sales" and "sales" can
            // coexist. The NotFound guard skips the Exists call when the application has no
            // bookmarks yet.
            if (operationGetBookmark.Status != StatusOperation.NotFound && operationGetBookmark.Result.Exists(b => string.Equals(b.Name, bookmark.Name,StringComparison.Ordinal)))
            {
                Response.StatusCode = 400;
                return ResponseHelper.ErrorResponse(_localizer["BookmarkAlreadyExist", bookmark.Name], 400);
            }

            // Passing the current user id to the service makes the creator the bookmark's owner.
            string currentUserId = await _usersService.GetCurrentUserIdAsync();
            FilterBookmarksRepositoryModel createBookmarkOperationResult = (await _bookmarkServices.CreateFilterBookmarkAsync(bookmark, currentUserId)).Result;

            // dashName stays null when the request references no dashboard.
            string dashName = null;
            if (bookmark.DashboardId != null)
            {
                // The dashboard is read straight from the database context by the id given in the
                // request.
                Dashboard dash = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == bookmark.DashboardId);
                dashName = dash.Name;
            }

            // Filter groups are fetched by the ids stored on the created bookmark, so the response
            // shows what the service saved rather than echoing the request body.
            List<FilterGroupServiceModel> operationGetFilters = await _dimensionFilterService.GetFilterAsync(createBookmarkOperationResult.FilterIdList.ToArray());

            // Converts the internal application id stored on the new bookmark back into the
            // external Guid the client works with.
            Guid? applicationExtId = await _appRepo.GetAppExternalIdOrNullAsync(createBookmarkOperationResult.ApplicationId, cToken);

            // This check runs after CreateFilterBookmarkAsync has been called, so returning 404
            // here does not skip the create call.
            if (applicationExtId == null)
            {
                return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);
            }
            
            // ApplicationId is the external Guid rather than the int kept on the bookmark,
            // matching what the client sent.
            var filterBookmarkResponse = new FilterBookmarkCreateResponse
            {
                Id = createBookmarkOperationResult.Id,
                DashboardName = dashName,
                Description = createBookmarkOperationResult.Description,
                DashboardId = createBookmarkOperationResult.DashboardId,
                Filters = operationGetFilters.MapToDataFilterDataConfigItem(),
                Name = createBookmarkOperationResult.Name,
                Type = createBookmarkOperationResult.Type,
                ApplicationId = (Guid)applicationExtId,
                IsHidden = createBookmarkOperationResult.IsHidden
            };
            
            // ToString takes the text out of the LocalizedString, so the anonymous object
            // serializes as a plain Title string.
            return Ok(new { Title = _localizer["BookmarkWasCreatedSuccessfully"].ToString(), FilterBookmark = filterBookmarkResponse});
        }
        //---------------------------------------------------------------------------------------------------------
        // PUT: api/v0/filters/bookmark/{id}
        /// <summary>
        /// изменение закладки
        /// </summary>
        /// <param name="bookmarkEdit">закладка для изменения</param>
        /// <param name="id">id закладки</param>
        /// <response code="200">Закладка была успешно изменена</response>
        /// <response code="404">закладка не найдена</response>
        /// <response code="403">нет прав для изменения этой закладки</response>
        [HttpPut]
        [Route("bookmark/{id:int}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> EditBookmark([FromBody]EditFilterBookmarkViewModel bookmarkEdit, [FromRoute]int id)
        {
            // Same id-only lookup as GetBookmark; the application is not part of the filter.
            OperationResult<List<FilterBookmarksRepositoryModel>> bookmark = await _bookmarkServices.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    FilterBookmarkId = new PropertyFilter<int> { Equal = id },
                });

            if (bookmark.Status == StatusOperation.NotFound)
                return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);

            // The caller's id is used by CheckPermissionsAsync, where it is compared with OwnerId
            // only for personal bookmarks.
            string currentUserId = await _usersService.GetCurrentUserIdAsync();
            FilterBookmarksRepositoryModel existBookmark = bookmark.Result[0];

            // CheckPermissionsAsync allows a personal bookmark only to its owner by ordinal id
            // match, and a shared one only if the access checker allows Update on its Application.
            // Because && binds tighter than ||, the access checker is awaited only for shared
            // bookmarks.
            if(await CheckPermissionsAsync(existBookmark, currentUserId))
            {
                // Only name, description, visibility and the hidden flag are taken from the
                // request; dashboard, filters and owner keep their stored values.
                existBookmark.Name = bookmarkEdit.Name;
                existBookmark.Description = bookmarkEdit.Description;
                // IsPublic true maps to Shared and false to Personal. An edit can therefore move a
                // bookmark between the two permission rules; once it is personal, only its owner
                // can change it again.
                existBookmark.Type = bookmarkEdit.IsPublic ? DirectoryType.Shared : DirectoryType.Personal;
                existBookmark.IsHidden = bookmarkEdit.IsHidden;

                // The response is built from the model the service returns, so any values it sets
                // during the update appear in the reply.
                OperationResult<FilterBookmarksRepositoryModel> updateOperation = await _bookmarkServices.UpdateFilterBookmarkAsync(existBookmark);

                // Owner and Filters are not filled in on this view model, unlike in the read
                // endpoints.
                var updateRepoModel = new FilterBookmarksViewModel
                {
                    Id = updateOperation.Result.Id,
                    Name = updateOperation.Result.Name,
                    Description = updateOperation.Result.Description,
                    DashboardId = updateOperation.Result.DashboardId,
                    DashboardName = updateOperation.Result.DashboardName,
                    IsPublic = updateOperation.Result.Type == DirectoryType.Shared,
                    DateCreated = updateOperation.Result.DateCreated,
                    DateModified = updateOperation.Result.DateModified,
                    ModifiedBy = updateOperation.Result.ModifiedBy
                };
                return Ok(new { Title = _localizer["BookmarkWasEditSuccessfully"].ToString(), FilterBookmark = updateRepoModel });
            }

            // Reached when the bookmark exists but CheckPermissionsAsync returned false, for
            // example when a non-owner edits a personal bookmark.
            return ResponseHelper.ErrorResponse(_localizer["NotHavePermissionToEditBookmark"], 403);
        }
        //---------------------------------------------------------------------------------------------------------
        // DELETE: api/v0/filters/bookmark/{id}
        /// <summary>
        /// удаление закладки
        /// </summary>
        /// <param name="id">id закладки</param>
        /// <response code="200">Закладка была успешно удалена</response>
        /// <response code="403">нет прав для удаления этой закладки</response>
        /// <response code="404">закладка не найдена</response>
        [HttpDelete]
        [Route("bookmark/{id:int}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteBookmark([FromRoute]int id)
        {
            // Same id-only lookup as the read and edit endpoints.
            OperationResult<List<FilterBookmarksRepositoryModel>> operationGetBookmark = await _bookmarkServices.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    FilterBookmarkId = new PropertyFilter<int> { Equal = id },
                });

            if (operationGetBookmark.Status == StatusOperation.NotFound)
                return ResponseHelper.ErrorResponse(_localizer["BookmarkIsNotFound"], 404);

            string currentUserId = await _usersService.GetCurrentUserIdAsync();

            // Applies the same rule as editing: the owner for personal bookmarks, application
            // Update access for shared ones.
            if (await CheckPermissionsAsync(operationGetBookmark.Result[0], currentUserId))
            {
                // The loaded repository model is handed to the service for deletion, and the
                // success message is returned once the call completes.
                await _bookmarkServices.DeleteFilterBookmarkAsync(operationGetBookmark.Result[0]);
                return ResponseHelper.SuccessResponse(_localizer["BookmarkWasDeletedSuccessfully"]);
            }

            // A caller who can see a shared bookmark but lacks Update access to its application
            // lands here with 403.
            return ResponseHelper.ErrorResponse(_localizer["NotHavePermissionToDeleteBookmark"], 403);
        }
        //---------------------------------------------------------------------------------------------------------

        private async Task<bool> CheckPermissionsAsync(FilterBookmarksRepositoryModel bookmark, string ownerId) =>
            bookmark.Type == DirectoryType.Personal && string.Equals(bookmark.OwnerId, ownerId, StringComparison.Ordinal)
            || bookmark.Type == DirectoryType.Shared && await _accessCheckerFacade.CheckAsync<Application, int>(
                bookmark.ApplicationId, AllowOperationType.Update);
        //---------------------------------------------------------------------------------------------------------
    }
}
