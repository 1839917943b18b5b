using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Optimizers.Implementations;

namespace ZaldeTec.Infrastructure.Optimizers.Implementations;

public class EqualMainAndSubQueryOptimizer : IQueryOptimizer
{
    /// <summary>
    /// Merges MainQuery with its single SubQuery_ CTE when FROM, WHERE, GROUP BY and HAVING match
    /// after trimming, ignoring case. This applies only to ClickHouse and only with exactly these
    /// two CTEs. Otherwise the query is returned unchanged.
    /// </summary>
    public QueryBuilder GetOptimizedQuery(ReadOnlyQuery query)
    {
        QueryBuilder optimizeQuery = query.ToQueryBuilder();

        bool hasOnlyOneSubQuery = optimizeQuery.CTEs.Keys
            .Count(alias => alias.Contains("SubQuery_", StringComparison.OrdinalIgnoreCase)) == 1;
        bool hasOnlyOneMainQuery = optimizeQuery.CTEs.Keys
            .Count(alias => alias.Equals("MainQuery", StringComparison.OrdinalIgnoreCase)) == 1;

        if (!hasOnlyOneSubQuery || !hasOnlyOneMainQuery || optimizeQuery.CTEs.Count != 2 || optimizeQuery.DbHandler is not ClickhouseDataHandler)
        {
            //Условие на "&& optimizeQuery.DbHandler is ClickhouseDataHandler" можно убрать,
            //но нужно добавить обработку еще и колонок сортировки (ORDER BY) в базовом запросе, которые не вошли в группировку или агрегацию,
            //так как при объединении запросов они возвращают ошибку (в SQLite не возвращают)
            return optimizeQuery;
        }

        // Single cannot throw here, because exactly one such alias was counted above.
        string subQueryAlias = optimizeQuery.CTEs.Keys
            .Single(alias => alias.Contains("SubQuery_", StringComparison.OrdinalIgnoreCase)).Trim();

        ReadOnlyQuery? subQuery = optimizeQuery.CTEs.GetValueOrDefault(subQueryAlias);
        ReadOnlyQuery? mainQuery = optimizeQuery.CTEs.GetValueOrDefault("MainQuery");

        bool fromPartEquals = mainQuery.FromPart.Trim().Equals(subQuery.FromPart.Trim(), StringComparison.OrdinalIgnoreCase);
        bool groupByPartEquals = mainQuery.GroupByPart.Trim().Equals(subQuery.GroupByPart.Trim(), StringComparison.OrdinalIgnoreCase);
        bool wherePartEquals = mainQuery.WherePart.Trim().Equals(subQuery.WherePart.Trim(), StringComparison.OrdinalIgnoreCase);
        bool havingPartEquals = mainQuery.HavingPart.Trim().Equals(subQuery.HavingPart.Trim(), StringComparison.OrdinalIgnoreCase);
        // A SELECT in the outer FROM blocks the merge. This check is case-sensitive.
        bool instructionsAreExists = optimizeQuery.FromPart.Contains("SELECT");

        if (fromPartEquals == false || groupByPartEquals == false || wherePartEquals == false || instructionsAreExists || havingPartEquals == false)
        {
            return optimizeQuery;
        }
        // The subquery text now runs under the name MainQuery, so outer references to the subquery
        // alias are rewritten below.
        optimizeQuery.ClearCtes();
        optimizeQuery.AddCte("MainQuery", subQuery);

        //Если дошли до этого момента, значит у нас главный запрос линейно зависит от подзапроса.
        //Поэтому мы можем схитрить, выполнить весь код из подзапроса и заменить строку вида
        //'COUNT(*)' на conversion(columnName) всех колонок из главного запроса анологичные 'SubQuery_0'
        foreach (var item in optimizeQuery.SelectElements.Where(w => w.Value.Contains(subQueryAlias, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // The ToList above snapshots the matches, since elements are removed and re-added
            // under the same key inside the loop.
            optimizeQuery.RemoveSelectElement(item.Key);
            string newValue = item.Value.Replace(subQueryAlias, "MainQuery", StringComparison.OrdinalIgnoreCase);
            optimizeQuery.AddSelectElement(newValue, item.Key);
        }
        optimizeQuery.FromPart = "FROM \"MainQuery\"";
        // Unlike the select elements, these replacements are case-sensitive.
        optimizeQuery.OrderByPart = optimizeQuery.OrderByPart.Replace(subQueryAlias, "MainQuery");
        optimizeQuery.GroupByPart = optimizeQuery.GroupByPart.Replace(subQueryAlias, "MainQuery");
        optimizeQuery.WherePart = optimizeQuery.WherePart.Replace(subQueryAlias, "MainQuery");
        return optimizeQuery;
    }
}
