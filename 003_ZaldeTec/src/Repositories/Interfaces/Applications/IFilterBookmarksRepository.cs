/*
 * Declares filtered listing, create, delete and update for filter bookmark models, each result
 * wrapped in OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for filter bookmarks.
/// </summary>
public interface IFilterBookmarksRepository
{
    Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(FilterBookmarksRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<FilterBookmarksRepositoryModel>> CreateAsync(FilterBookmarksRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Returns the non-generic OperationResult, so the caller gets an outcome but no copy of the
    /// removed bookmark.
    /// </summary>
    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateAsync(int id, FilterBookmarksRepositoryModel entity, CancellationToken cToken = default);
}
