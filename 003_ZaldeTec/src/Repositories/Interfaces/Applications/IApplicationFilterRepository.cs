/*
 * Declares filtered listing, create and update for application filter models; the members return
 * the models themselves, with no OperationResult around them, and the cancellation token may be
 * left out.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for application filter.
/// </summary>
public interface IApplicationFilterRepository
{
    Task<List<ApplicationFilterRepositoryModel>> GetAllWhereAsync(ApplicationFilterRepositoryFilter filter, CancellationToken cToken = default);

    Task<ApplicationFilterRepositoryModel> CreateAsync(ApplicationFilterRepositoryModel entity, CancellationToken cToken = default);

    Task<ApplicationFilterRepositoryModel> UpdateAsync(int id, ApplicationFilterRepositoryModel entity, CancellationToken cToken = default);
}
