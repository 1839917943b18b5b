/*
 * Declares delete, create and update for section access table relationships; create and update
 * hand back the written model inside an OperationResult, while delete returns only the outcome.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for section access table relationship.
/// </summary>
public interface ISectionAccessTableRelationshipRepository
{
    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> CreateAsync(SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default);

    Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> UpdateAsync(int id, SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default);
}
