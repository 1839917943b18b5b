/*
 * Declares create, filtered listing and update for user filter models, returning the models
 * themselves without an OperationResult wrapper; each cancellation token is optional.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for user filters.
/// </summary>
public interface IUserFiltersRepository
{
    Task<UserFiltersRepositoryModel> CreateAsync(UserFiltersRepositoryModel entity, CancellationToken cToken = default);

    Task<List<UserFiltersRepositoryModel>> GetAllWhereAsync(UserFiltersRepositoryFilter filter, CancellationToken cToken = default);

    Task<UserFiltersRepositoryModel> UpdateAsync(int id, UserFiltersRepositoryModel entity, CancellationToken cToken = default);
}
