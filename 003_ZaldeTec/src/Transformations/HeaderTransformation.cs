/*
 * Renames every column of the incoming query to the values in its first result row, then wraps the
 * query so that this row is skipped in the output. Headers are sanitized, made unique and checked
 * against database restrictions both before and after renaming. Context.Fields aliases are updated
 * in place to match.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Transformations
{
    /// <summary>
    /// Трансформация "именования столбцов"
    /// </summary>
    public sealed class HeaderTransformation : BaseTransformation
    {
        public HeaderTransformation(TransformationContextWithKerberosFlow context) : base(context)
        {
        }

        public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            TransformationContextWithKerberosFlow context = Context as TransformationContextWithKerberosFlow;

            var outputQuery = inputQuery.ToQueryBuilder();

            // This row is indexed by field position, so it must hold at least as many values as
            // Context.Fields.
            var headerColumns = (await context.DatabaseHandler
                .GetQueryResult(context.ConnectionString, outputQuery, 1, true, context.KerberosFlow, true, null, cToken))
                .QueryData.QueryResult[0];

            Context.DatabaseHandler.CheckHeaderRestrictionsAndThrow(headerColumns);

            List<string> columnNames = new List<string>();

            //SortedDictionary - TKey ключ столбца. TValue кол-во найденных таких наименований.
            SortedDictionary<string, int> storedColumnsWithCounts = new SortedDictionary<string, int>();

            string transformInnerQueryAlias = GetTransformInnerQueryAlias(context.Transformation);

            EtlHelper.ReplaceProhibitedSymbols(headerColumns);

            int counter = 0;
            for (var index = 0; index < context.Fields.Count; index++)
            {
                counter++;
                // An empty header takes its 1-based position, so an empty third header becomes
                // Column_3.
                string columnName = string.IsNullOrEmpty(headerColumns[index])
                    ? $"Column_{counter}"
                    : headerColumns[index];
                // Headers "Sum", "Sum", "Sum" become "Sum", "Sum(1)" and "Sum(2)".
                if (storedColumnsWithCounts.ContainsKey(columnName))
                {
                    columnName = $"{columnName}({++storedColumnsWithCounts[columnName]})";
                }
                else
                {
                    storedColumnsWithCounts[columnName] = 0;
                }

                // The old alias is read from the inner subquery before being overwritten.
                columnNames.Add(
                    $"{Context.DatabaseHandler.ExpressionBuilder.Field(transformInnerQueryAlias)}.{Context.DatabaseHandler.ExpressionBuilder.Field(context.Fields[index].ColumnAlias)} {"AS"} {Context.DatabaseHandler.ExpressionBuilder.Field(columnName)}");
                context.Fields[index].ColumnAlias = columnName;
            }
            // Checked again because generated and suffixed names were not part of the first check.
            context.DatabaseHandler.CheckHeaderRestrictionsAndThrow(context.Fields.Select(f => f.ColumnAlias).ToArray());
            #region 1

            string newSelectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(columnNames, false);

            var oldOnterQuery = outputQuery.OuterQuery;
            outputQuery.ClearOuterQuery();
            outputQuery.SelectPart = newSelectPart;
            outputQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(oldOnterQuery, transformInnerQueryAlias);
            // Passes int.MaxValue and 1 as limit and offset, so the row read as headers is left
            // out of the data.
            outputQuery.AddLimitOffset(int.MaxValue, 1, false, false);
            return outputQuery;
            #endregion
        }
    }
}
