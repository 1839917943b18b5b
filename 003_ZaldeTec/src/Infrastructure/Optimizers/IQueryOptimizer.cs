/*
 * Contract that turns a read-only query into an optimized query builder.
 */
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Infrastructure.Optimizers
{
    public interface IQueryOptimizer
    {
        QueryBuilder GetOptimizedQuery(ReadOnlyQuery query);
    }
}
