/*
 * Contract for relations between dimension filters: filtered read, create and update, each
 * returning bare relation models rather than an OperationResult.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.DimensionFitler;

/// <summary>
/// Data access for dimension filter relationship.
/// </summary>
public interface IDimensionFilterRelationshipRepository
{
    Task<List<DimensionFilterRelationRepositoryModel>> GetAllWhereAsync(DimensionFilterRelationshipRepositoryFilter filter, CancellationToken cToken = default);

    Task<DimensionFilterRelationRepositoryModel> CreateAsync(DimensionFilterRelationRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// The row to update is chosen by id, passed beside the entity.
    /// </summary>
    Task<DimensionFilterRelationRepositoryModel> UpdateAsync(int id, DimensionFilterRelationRepositoryModel entity, CancellationToken cToken = default);
}
