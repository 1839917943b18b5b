/*
 * Contract for expressions: create, update, get by id and two kinds of delete. All but the bulk
 * delete are wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Exppression;

namespace ZaldeTec.Repositories.Interfaces.Exppression;

/// <summary>
/// Data access for expression.
/// </summary>
public interface IExpressionRepository
{
    Task<OperationResult<ExpressionRepositoryModel>> CreateAsync(ExpressionRepositoryModel entity, CancellationToken cToken = default);

    Task<OperationResult<ExpressionRepositoryModel>> UpdateAsync(int id, ExpressionRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Deletes one expression by id and reports success only, with no model.
    /// </summary>
    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Bulk delete by filter returns a bare Task, so it reports no result object.
    /// </summary>
    Task DeleteRangeWhereAsync(ExpressionRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<ExpressionRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default);
}
