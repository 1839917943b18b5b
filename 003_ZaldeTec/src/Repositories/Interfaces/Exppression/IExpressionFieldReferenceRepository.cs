/*
 * Contract for references from expressions to fields: list by filter, create, and delete by id,
 * each wrapped in an OperationResult. There is no update.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Exppression;

namespace ZaldeTec.Repositories.Interfaces.Exppression;

/// <summary>
/// Data access for expression field reference.
/// </summary>
public interface IExpressionFieldReferenceRepository
{
    Task<OperationResult<List<ExpressionFieldReferenceRepositoryModel>>> GetAllWhereAsync(ExpressionFieldReferenceRepositoryFilter filter, CancellationToken cToken = new CancellationToken());

    Task<OperationResult<ExpressionFieldReferenceRepositoryModel>> CreateAsync(ExpressionFieldReferenceRepositoryModel entity, CancellationToken cToken = new CancellationToken());

    /// <summary>
    /// Delete returns a non-generic OperationResult, so no deleted model comes back.
    /// </summary>
    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = new CancellationToken());
}
