/*
 * Collapses a ClickHouse query with exactly two CTEs, "MainQuery" and one whose name contains
 * "SubQuery_", when both share FROM, GROUP BY, WHERE and HAVING text. The subquery body is then
 * stored under the MainQuery name. Every reference to the subquery alias in the outer select list,
 * ORDER BY, GROUP BY and WHERE is rewritten to MainQuery. In every other case the builder is
 * returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Infrastructure.Optimizers.Implementations;

public class EqualMainAndSubQueryOptimizer : IQueryOptimizer
{
    public QueryBuilder GetOptimizedQuery(ReadOnlyQuery query)
    {
        var queryBuilder = query.ToQueryBuilder();
        // Each count must be exactly one, and with the total of two CTEs checked below, no other
        // CTE can exist.
        var subQueryIsPresent = queryBuilder.CTEs.Keys.Count(x => x.Contains("SubQuery_", StringComparison.OrdinalIgnoreCase)) == 1;
        var mainQueryIsPresent = queryBuilder.CTEs.Keys.Count(x => x.Equals("MainQuery", StringComparison.OrdinalIgnoreCase)) == 1;
        if (!subQueryIsPresent || !mainQueryIsPresent || queryBuilder.CTEs.Count != 2 || queryBuilder.DbHandler is not ClickhouseDataHandler)
        {
            return queryBuilder;
        }

        var subQueryAlias = queryBuilder.CTEs.Keys.Single(x => x.Contains("SubQuery_", StringComparison.OrdinalIgnoreCase)).Trim();
        var subQuery = queryBuilder.CTEs.GetValueOrDefault(subQueryAlias);
        var mainQuery = queryBuilder.CTEs.GetValueOrDefault("MainQuery");

        // Matching ignores case and surrounding whitespace only, so different inner spacing counts
        // as a mismatch.
        var fromPartIsEqual = mainQuery.FromPart.Trim().Equals(subQuery.FromPart.Trim(), StringComparison.OrdinalIgnoreCase);
        var groupByIsEqual = mainQuery.GroupByPart.Trim().Equals(subQuery.GroupByPart.Trim(), StringComparison.OrdinalIgnoreCase);
        var whereConditionIsEqual = mainQuery.WherePart.Trim().Equals(subQuery.WherePart.Trim(), StringComparison.OrdinalIgnoreCase);
        var havingConditionIsempty = mainQuery.HavingPart.Trim().Equals(subQuery.HavingPart.Trim(), StringComparison.OrdinalIgnoreCase);
        // Any "SELECT" in the outer FROM blocks the rewrite, and this check is case-sensitive.
        var queryHasSubSelect = queryBuilder.FromPart.Contains("SELECT");

        if (!fromPartIsEqual || !groupByIsEqual || !whereConditionIsEqual || queryHasSubSelect || !havingConditionIsempty)
        {
            return queryBuilder;
        }

        // The old MainQuery body is dropped, and only the subquery's definition survives under the
        // MainQuery name.
        queryBuilder.ClearCtes();
        queryBuilder.AddCte("MainQuery", subQuery);

        // ToList takes a snapshot because removing and re-adding entries under the same key
        // changes the collection. This Replace ignores case, while the ORDER BY, GROUP BY and
        // WHERE replacements below match case exactly.
        foreach (var selectElement in queryBuilder.SelectElements.Where(w => w.Value.Contains(subQueryAlias, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            queryBuilder.RemoveSelectElement(selectElement.Key);

            var newSelectItemValue = selectElement.Value.Replace(subQueryAlias, "MainQuery", StringComparison.OrdinalIgnoreCase);

            queryBuilder.AddSelectElement(newSelectItemValue, selectElement.Key);
        }

        queryBuilder.FromPart = "FROM \"MainQuery\"";
        queryBuilder.OrderByPart = queryBuilder.OrderByPart.Replace(subQueryAlias, "MainQuery");
        queryBuilder.GroupByPart = queryBuilder.GroupByPart.Replace(subQueryAlias, "MainQuery");
        queryBuilder.WherePart = queryBuilder.WherePart.Replace(subQueryAlias, "MainQuery");

        return queryBuilder;
    }
}
