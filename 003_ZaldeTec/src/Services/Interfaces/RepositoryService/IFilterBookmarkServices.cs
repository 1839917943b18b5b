/*
 * Declares the service contract for filter bookmarks. Each method returns an OperationResult, and
 * every one takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.FilterBookmark;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IFilterBookmarkServices
{
    /// <summary>
    /// Builds a bookmark from the create view model and assigns it to the given owner id.
    /// </summary>
    Task<OperationResult<FilterBookmarksRepositoryModel>> CreateFilterBookmarkAsync(
        FilterBookmarkCreateViewModel bookmarkCreateViewModel, string ownerId, CancellationToken cToken = default);

    Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(FilterBookmarksRepositoryFilter filter,
        CancellationToken cToken = default);
    
    /// <summary>
    /// Takes the whole bookmark model instead of an id.
    /// </summary>
    Task<OperationResult> DeleteFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default);

    Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateFilterBookmarkAsync(FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default);
    
    /// <summary>
    /// Takes only a filter id, so it removes that filter on its own and not a whole bookmark.
    /// </summary>
    Task<OperationResult> DeleteOnlyFilterAsync(int filterId, CancellationToken cToken = default);

    Task<OperationResult<List<FilterGroupServiceModel>>> GetBookmarkFilterAsync(int bookmarkFilterId, CancellationToken cToken= default);
}
