/*
 * Builds, for one access operation, an asynchronous filter tree over entities of type T that are
 * identified by TId.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

public interface IAccessChecker<T, TId> 
    where T : IEntity<TId>
{
    Task<FilterNode<T>> GetFilterAsync(AllowOperationType accessOperation);
}
