/*
 * Declares the contract for filter bookmarks: creating one from a view model for an owner id,
 * querying, updating and deleting bookmark records, and reading the filter groups behind a
 * bookmark. Every member except DeleteOnlyFilterAsync wraps its result in OperationResult, and
 * DeleteOnlyFilterAsync returns a plain Task.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.FilterBookmark;

namespace ZaldeTec.Services.Interfaces.RepositoryService.Filters;

public interface IFilterBookmarkServices
{
  Task<OperationResult<FilterBookmarksRepositoryModel>> CreateFilterBookmarkAsync(
    FilterBookmarkCreateViewModel bookmarkCreateViewModel,
    string ownerId, CancellationToken cToken = default);

  Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(FilterBookmarksRepositoryFilter filter,
    CancellationToken cToken = default);

  Task<OperationResult> DeleteFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark,
    CancellationToken cToken = default);

  Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark,
    CancellationToken cToken = default);

  /// <summary>
  /// Takes a filter id, not a bookmark model like DeleteFilterBookmarkAsync.
  /// </summary>
  Task DeleteOnlyFilterAsync(int filterId, CancellationToken cToken = default);

  Task<OperationResult<List<FilterGroupServiceModel>>> GetBookmarkFilterAsync(int bookmarkFilterId,
    CancellationToken cToken = default);
}
