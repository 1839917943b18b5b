/*
 * Declares filtered listing, delete by id and fetch by id for model relationships.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Applications;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for model relationship.
/// </summary>
public interface IModelRelationshipRepository
{
    Task<OperationResult<List<ModelRelationshipRepositoryModel>>> GetAllWhereAsync(ModelRelationshipRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Unlike the other two members, this returns the model itself rather than an OperationResult.
    /// </summary>
    Task<ModelRelationshipRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default);
}
