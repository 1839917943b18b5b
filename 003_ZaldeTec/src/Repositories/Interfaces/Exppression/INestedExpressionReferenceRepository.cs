using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Exppression;

namespace ZaldeTec.Repositories.Interfaces.Exppression;

/// <summary>
/// Data access for nested expression reference.
/// </summary>
public interface INestedExpressionReferenceRepository :
    IWhereFilterRepository<NestedExpressionReferenceRepositoryFilter, int, OperationResult<List<NestedExpressionReferenceRepositoryModel>>>,
    ICreateRepository<NestedExpressionReferenceRepositoryModel, int, OperationResult<NestedExpressionReferenceRepositoryModel>>,
    IDeleteRepositoryById<OperationResult>,
    IDeleteRangeWhereRepository<NestedExpressionReferenceRepositoryFilter>,
    ICreateRangeRepository<NestedExpressionReferenceRepositoryModel, int, OperationResult<IEnumerable<NestedExpressionReferenceRepositoryModel>>>
{
}
