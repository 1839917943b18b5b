/*
 * Fills missing values in the chosen columns with the nearest non-missing value along a sort
 * column, by wrapping the incoming outer query twice. The inner select turns blank or
 * whitespace-only values of the filled columns into NULL. The outer select wraps each filled
 * column in COALESCE with a window function ordered by the configured column and direction. Other
 * columns pass through unchanged.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Transformations
{
    public class FillTransformationApache : BaseTransformation
    {
        public FillTransformationApache(BaseTransformationContext context) : base(context)
        {
        }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var outputQuery = inputQuery.ToQueryBuilder();
            var parameters = Context.Transformation.TransformationParams;
            // First throws InvalidOperationException when no field has a ColumnName equal to
            // OrderBy, so the sort column must be one of the dataset's fields.
            string orderByColumnAlias =
                Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
                    .First(x => x.ColumnName == parameters.OrderBy)
                    .ColumnAlias);

            // Fill columns are matched by alias here, while OrderBy is matched by column name.
            var columnsToFill = parameters.ColumnAliases ?? throw new InvalidOperationException("columnAliases is null");

            var transformationMode = parameters.TransformationMode;

            var orderType = Context.Transformation.TransformationParams.SortType == Core.Enums.ConfigSortType.Desc
                ? "Desc"
                : "Asc";

            var q1Builder = new QueryBuilder(Context.DatabaseHandler);

            // Replace empty strings with Null
            foreach (var field in Context.Fields)
            {
                string emptyToNullColumnExpression = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
                // Casting to string before TRIM lets any column type go through NULLIF, so a
                // filled column leaves this step as text and a value like '  ' becomes NULL.
                string expr = columnsToFill.Contains(field.ColumnAlias)
                    ? $"{PsqlKeyword.Nullif}({PsqlKeyword.Trim}({Context.DatabaseHandler.ExpressionBuilder.CastToString(emptyToNullColumnExpression, false)}), '')"
                    : emptyToNullColumnExpression;
                q1Builder.AddSelectElement(expr, emptyToNullColumnExpression);
            }

            q1Builder.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, "innerQuery");

            var selectElements = new List<string>();
            foreach (var field in Context.Fields)
            {
                string f = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
                if (columnsToFill.Contains(field.ColumnAlias))
                {
                    // With lag the frame runs from the first row to the current one and LAST_VALUE
                    // picks the latest non-NULL, so [5, NULL, NULL, 8] becomes [5, 5, 5, 8]; in
                    // the other mode FIRST_VALUE looks ahead and gives [5, 8, 8, 8]. A NULL before
                    // the first value under lag, or after the last one in the other mode, stays
                    // NULL.
                    string direction = transformationMode == TransformationMode.lag
                        ? "UNBOUNDED PRECEDING AND CURRENT ROW"
                        : "CURRENT ROW AND UNBOUNDED FOLLOWING";

                    string function = transformationMode == TransformationMode.lag ? "LAST_VALUE" : "FIRST_VALUE";

                    var transformedColumn =
                        $"COALESCE({f}, {function}({f}, TRUE) OVER " +
                        $"(ORDER BY {orderByColumnAlias} {orderType} ROWS BETWEEN {direction})) AS {f}";

                    selectElements.Add(transformedColumn);
                }
                else
                {
                    selectElements.Add(f);
                }
            }

            var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElements, false);
            var innerQueryAlias = GetTransformInnerQueryAlias(Context.Transformation);
            // The window ORDER BY only drives the fill; this outer select adds no ORDER BY of its
            // own.
            outputQuery.OuterQuery = $"{selectPart} {PsqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(q1Builder.ToString(), innerQueryAlias)}";

            return Task.FromResult(outputQuery);
        }
    }
}
