/*
 * Contract for links between expressions and applications: filtered read, create, update and fetch
 * by id. All of them return bare models without an OperationResult.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Exppression;

namespace ZaldeTec.Repositories.Interfaces.Exppression;

/// <summary>
/// Data access for expression application reference.
/// </summary>
public interface IExpressionApplicationReferenceRepository
{
    Task<List<ExpressionApplicationReferenceRepositoryModel>> GetAllWhereAsync(ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default);

    Task<ExpressionApplicationReferenceRepositoryModel> CreateAsync(ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// The id selects the row; the entity carries the new values.
    /// </summary>
    Task<ExpressionApplicationReferenceRepositoryModel> UpdateAsync(int id, ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Lookup uses the same integer key as update, and its return type is not marked nullable.
    /// </summary>
    Task<ExpressionApplicationReferenceRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default);
}
