/*
 * Contract for user explorations with a filtered read, create and update. Results are returned as
 * bare models, with no OperationResult around them.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for user explorations.
/// </summary>
public interface IUserExplorationsRepository
{
    Task<List<UserExplorationsRepositoryModel>> GetAllWhereAsync(UserExplorationsRepositoryFilter filter, CancellationToken cToken = default);

    Task<UserExplorationsRepositoryModel> CreateAsync(UserExplorationsRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Takes the id of the row to change separately from the entity.
    /// </summary>
    Task<UserExplorationsRepositoryModel> UpdateAsync(int id, UserExplorationsRepositoryModel entity, CancellationToken cToken = default);
}
