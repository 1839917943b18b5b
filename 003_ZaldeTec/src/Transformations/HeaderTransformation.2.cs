/*
 * Promotes the first row of the input query's result to column headers. It fetches one row,
 * replaces prohibited symbols, and renames each field to that row's value, using "Column_N" for
 * empty cells and a counter suffix for repeats. The new names go both into the shared field list
 * and into a select list over an aliased subquery. An offset of one then skips the header row
 * itself.
 */
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Transformations;

/// <inheritdoc />
public sealed class HeaderTransformation(TransformationContextWithKerberosFlow context) : BaseTransformation(context)
{
    /// <inheritdoc />
    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextWithKerberosFlow;

        var outputQuery = inputQuery.ToQueryBuilder();

        // Only one row is requested, and value i of that row is later paired with field i by
        // position.
        var firstRow = (await context.DatabaseHandler.GetQueryResult(context.ConnectionString, outputQuery,
            1, true, context.KerberosFlow, true, null, cToken)).QueryData.QueryResult[0];

        context.DatabaseHandler.CheckHeaderRestrictionsAndThrow(firstRow);

        var selectPart = new List<string>();
        var columnAliasCount = new SortedDictionary<string, int>();
        var innerQueryAlias = GetTransformInnerQueryAlias(context.Transformation);

        EtlHelper.ReplaceProhibitedSymbols(firstRow);

        var count = 0;

        for (int i = 0; i < context.Fields.Count; i++)
        {
            count++;
            // count always equals i + 1, so an empty third cell becomes "Column_3".
            var colValue = string.IsNullOrEmpty(firstRow[i]) ? $"Column_{count}" : firstRow[i];
            // Repeats get a suffix: "Name", "Name", "Name" become Name, Name(1), Name(2), because
            // the first occurrence stores 0.
            if (columnAliasCount.ContainsKey(colValue))
            {
                columnAliasCount[colValue] = ++columnAliasCount[colValue];
                colValue = $"{colValue}({columnAliasCount[colValue]})";
            }
            else
            {
                columnAliasCount[colValue] = 0;
            }

            selectPart.Add($@"{Context.DatabaseHandler.ExpressionBuilder.Field(innerQueryAlias)}.{Context.DatabaseHandler.ExpressionBuilder.Field(context.Fields[i].ColumnAlias)} AS {Context.DatabaseHandler.ExpressionBuilder.Field(colValue)}");
            context.Fields[i].ColumnAlias = colValue;
        }

        // A second check runs on the final aliases, since generated and suffixed names did not
        // exist at the first check.
        context.DatabaseHandler.CheckHeaderRestrictionsAndThrow(context.Fields.Select(f => f.ColumnAlias).ToArray());

        var selectPartFinal = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectPart, false);
        // The outer query is captured before ClearOuterQuery so it can become the inner subquery.
        var outerQuery = outputQuery.OuterQuery;

        outputQuery.ClearOuterQuery();
        outputQuery.SelectPart = selectPartFinal;
        outputQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(outerQuery, innerQueryAlias);
        // Passes int.MaxValue and 1, so effectively no row limit applies and the header row is
        // skipped.
        outputQuery.AddLimitOffset(int.MaxValue, 1, false, false);
        return outputQuery;
    }
}
