/*
 * Manages filter bookmarks: named sets of dimension filters tied to an application, owner and
 * dashboard. Creating a bookmark first stores its filter groups through IDimensionFilterService,
 * then saves the bookmark with the flat list of the new filter ids. Deleting removes those filters
 * and then the bookmark. Both run inside a TransactionScope that is completed only after the
 * filter steps have succeeded. GetBookmarkFilterAsync reads a bookmark's filter ids and hands them
 * to the dimension filter service to rebuild the groups.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.FilterBookmark;
using System.Threading;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class FilterBookmarkServices : IFilterBookmarkServices
{
    private readonly IFilterBookmarksRepository _filterBookmarksRepository;
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly IApplicationRepository _appRepo;

    public FilterBookmarkServices(
        IFilterBookmarksRepository filterBookmarksRepository,
        IDimensionFilterService dimensionFilterService,
        IApplicationRepository appRepo)
    {
        _filterBookmarksRepository = filterBookmarksRepository;
        _dimensionFilterService = dimensionFilterService;
        _appRepo = appRepo;
    }

    public async Task<OperationResult<FilterBookmarksRepositoryModel>> CreateFilterBookmarkAsync(FilterBookmarkCreateViewModel bookmarkCreateViewModel, string ownerId, CancellationToken cToken = default)
    {
        // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below. Returning
        // early disposes the scope without Complete, so enlisted work is rolled back.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
        var filters = new List<FilterGroupServiceModel>();

        // A bookmark without filters is still created, with an empty FilterIdList.
        if (bookmarkCreateViewModel.Filters != null && bookmarkCreateViewModel.Filters.Count > 0)
        {
            var filterGroup = bookmarkCreateViewModel.Filters.MapToFilterGroupServiceModels();

            var createOperation = await _dimensionFilterService.CreateFiltersAsync(filterGroup, cToken);
            if (createOperation.Status == StatusOperation.Error)
            {
                return OperationResult.Error(createOperation.Exception);
            }

            // The result holds the same group models, now carrying the database ids written by
            // CreateFiltersAsync.
            filters.AddRange(createOperation.Result);
        }

        // The bookmark uses the Id of the application returned by the lookup rather than the id
        // supplied in the view model.
        var app = await _appRepo.GetAppAsync(bookmarkCreateViewModel.ApplicationId, cToken);

        // FilterIdList is a flat list of ids across all groups. The grouping and join types are
        // kept only in the relation rows that CreateFiltersAsync wrote.
        var bookmarkModel = new FilterBookmarksRepositoryModel
        {
            ApplicationId = app.Id,
            Name = bookmarkCreateViewModel.Name,
            Description = bookmarkCreateViewModel.Description,
            IsHidden = bookmarkCreateViewModel.IsHidden,
            Type = bookmarkCreateViewModel.IsPublic ? Models.Enums.DirectoryType.Public : Models.Enums.DirectoryType.Private,
            OwnerId = ownerId,
            DashboardId = bookmarkCreateViewModel.DashboardId,
            FilterIdList = filters.SelectMany(s => s.FilterList).Select(s => s.DimensionFilters.Id).ToList()
        };

        var operationCreateBookmark = await _filterBookmarksRepository.CreateAsync(bookmarkModel, cToken);
        if (operationCreateBookmark.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationCreateBookmark.Exception);
        }

        // Complete is reached only after both the filters and the bookmark were created without
        // error.
        scope.Complete();

        return OperationResult.Success(operationCreateBookmark.Result);
    }

    public Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(FilterBookmarksRepositoryFilter filter, CancellationToken cToken = default)
    {
        return _filterBookmarksRepository.GetAllWhereAsync(filter, cToken);
    }

    /// <summary>
    /// The filters are deleted before the bookmark row. A failed filter delete returns before
    /// Complete, so the scope rolls back.
    /// </summary>
    public async Task<OperationResult> DeleteFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default)
    {
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // A null FilterIdList skips straight to deleting the bookmark.
        if (bookmark.FilterIdList != null)
        {
            foreach (var filterId in bookmark.FilterIdList)
            {
                var operationDeleteFilter = await _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
                if (operationDeleteFilter.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(operationDeleteFilter.Exception);
                }
            }
        }

        var operationDeleteFilterBookmark = await _filterBookmarksRepository.DeleteByIdAsync(bookmark.Id, cToken);

        // Complete is called before the bookmark delete status is checked. The method then returns
        // Error or Success based on that status.
        scope.Complete();

        return operationDeleteFilterBookmark.Status == StatusOperation.Error ?
            OperationResult.Error(operationDeleteFilterBookmark.Exception) :
            OperationResult.Success();
    }

    public Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default)
    {
        return _filterBookmarksRepository.UpdateAsync(bookmark.Id, bookmark, cToken);
    }

    public Task<OperationResult> DeleteOnlyFilterAsync(int filterId, CancellationToken cToken = default)
    {
        return _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
    }

    /// <summary>
    /// Takes a bookmark id and returns the filter groups rebuilt from the filter ids stored on that
    /// bookmark.
    /// </summary>
    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetBookmarkFilterAsync(int bookmarkFilterId, CancellationToken cToken = default)
    {
        var operationGetBookmarkFilter = await _filterBookmarksRepository.GetAllWhereAsync(
            new FilterBookmarksRepositoryFilter
            {
                FilterBookmarkId = new()
                {
                    Equal = bookmarkFilterId
                }
            },
            cToken);

        // Error and NotFounded are returned directly. Any other status falls through to the filter
        // lookup.
        switch (operationGetBookmarkFilter.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(operationGetBookmarkFilter.Exception);
            case StatusOperation.NotFounded:
                return OperationResult.NotFound(operationGetBookmarkFilter.Exception);
            default:
                break;
        }

        // Only the first matching bookmark is used. If its id list is empty, GetFilterAsync
        // returns NotFound.
        return await _dimensionFilterService.GetFilterAsync(operationGetBookmarkFilter.Result[0].FilterIdList.ToArray(), cToken);
    }
}
