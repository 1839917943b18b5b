/*
 * Contract for row-level restrictions of applications: get by id, list by filter, create, update
 * one or many, and delete by id. It uses bare models and no OperationResult.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Restrictions;

namespace ZaldeTec.Repositories.Interfaces.Restrictions;

/// <summary>
/// Data access for restriction.
/// </summary>
public interface IRestrictionRepository
{
    /// <summary>
    /// The result is nullable, so a missing id can yield null, which callers must check.
    /// </summary>
    Task<RestrictionRepositoryModel?> GetByIdAsync(int id, CancellationToken cToken = default);

    Task<List<RestrictionRepositoryModel>> GetAllWhereAsync(RestrictionsRepositoryFilter filter, CancellationToken cToken = default);

    Task<RestrictionRepositoryModel> CreateAsync(RestrictionRepositoryModel entity, CancellationToken cToken = default);

    Task<RestrictionRepositoryModel> UpdateAsync(int id, RestrictionRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Batch update takes models that carry their own ids.
    /// </summary>
    Task<List<RestrictionRepositoryModel>> UpdateRangeAsync(IEnumerable<RestrictionRepositoryModel> models, CancellationToken cToken = default);

    Task DeleteByIdAsync(int id, CancellationToken cToken = default);
}
