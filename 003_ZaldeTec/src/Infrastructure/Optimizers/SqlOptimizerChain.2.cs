/*
 * Passes a query through each optimizer in the list, in order, and feeds each result into the
 * next. The list has one optimizer and is rebuilt on every call.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Optimizers.Implementations;

namespace ZaldeTec.Infrastructure.Optimizers;

public static class SqlOptimizerChain
{
    public static QueryBuilder GetOptimizedQuery(QueryBuilder queryBuilder)
    {
        var optimizers = new List<IQueryOptimizer>
        {
            new EqualMainAndSubQueryOptimizer()
        };

        // Aggregate starts from the input, so an empty list would return it unchanged.
        QueryBuilder optimizedQuery = optimizers.Aggregate(
            seed: queryBuilder,
            func: (optimizeQuery, optimizer) => optimizer.GetOptimizedQuery(optimizeQuery));

        return optimizedQuery;
    }
}
