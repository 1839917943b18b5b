/*
 * Passes a QueryBuilder through a fixed sequence of query optimizers, each receiving the output of
 * the one before it. A new list is built on every call, and at present it holds only
 * EqualMainAndSubQueryOptimizer.
 */
using ZaldeTec.Infrastructure.Optimizers.Implementations;
using ZaldeTec.QueryBuilders;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Infrastructure.Optimizers
{
    /// <summary>
    /// Обработчик оптимизации запросов
    /// </summary>
    public static class SqlOptimizerChain
    {
        /// <summary>
        /// Построение запроса
        /// </summary>
        /// <param name="queryBuilder">Построитель запроса</param>
        /// <returns>Запрос</returns>
        public static QueryBuilder GetOptimizedQuery(QueryBuilder queryBuilder) =>
            new List<IQueryOptimizer>
            {
                new EqualMainAndSubQueryOptimizer(),
            }
            .Aggregate(
                seed: queryBuilder,
                func: (optimizeQuery, optimizer) =>
                {
                    // Aggregate carries each result forward, so list order is the order of
                    // application.
                    return optimizer.GetOptimizedQuery(optimizeQuery);
                });
    }
}
