/*
 * Extends IQueryFilter<T> with a method for adding SecurityFilter entries.
 */
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers;

public interface IResourceQueryFilter<T> : IQueryFilter<T>
{
    void AddFilter(SecurityFilter securityFilter);
}
