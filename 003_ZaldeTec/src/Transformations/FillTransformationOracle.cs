/*
 * Fills NULLs in the chosen columns for Oracle with two wrapping selects. The first wraps the
 * incoming outer query under the transformation alias with a _1 suffix and puts ROWNUM, as
 * ROW_NUM_pa306a, ahead of the fields. The second selects the fields again and wraps each filled
 * column in COALESCE with LAST_VALUE or FIRST_VALUE IGNORE NULLS, over a window ordered by the
 * configured column.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Transformations
{
    public class FillTransformationOracle : BaseTransformation
    {
        public FillTransformationOracle(BaseTransformationContext context) : base(context)
        {
        }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var outputQuery = inputQuery.ToQueryBuilder();

            // These checks run before any of these members is dereferenced, and each throws
            // ArgumentNullException named after the checked member.
            ArgumentNullException.ThrowIfNull(outputQuery, nameof(outputQuery));
            ArgumentNullException.ThrowIfNull(Context.Transformation, nameof(Context.Transformation));
            ArgumentNullException.ThrowIfNull(Context.Fields, nameof(Context.Fields));

            var parameters = Context.Transformation.TransformationParams;
            // First throws InvalidOperationException when no field's ColumnName equals OrderBy.
            string orderByColumnAlias =
                Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
                    .First(x => x.ColumnName == parameters.OrderBy)
                    .ColumnAlias);

            var columnsToFill = parameters.ColumnAliases ?? throw new InvalidOperationException("columnAliases is null");
            var transformationMode = parameters.TransformationMode;

            var subqueryAlias = GetTransformInnerQueryAlias(Context.Transformation);
            var orderType = Context.Transformation.TransformationParams.SortType == Core.Enums.ConfigSortType.Desc
                ? "Desc"
                : "Asc";

            //Вначале добавим в запрос строку с порядком записей в исходном запросе
            string rowNumField = Context.DatabaseHandler.ExpressionBuilder.Field("ROW_NUM_pa306a");

            var selectElements = Context.Fields.Select(f => Context.DatabaseHandler.ExpressionBuilder.Field(f.ColumnAlias).ToString())
                .Prepend($"{OracleKeyword.RowNum} {PsqlKeyword.As} {rowNumField}")
                .ToList();

            // ROWNUM is read in the wrapping select, so it numbers rows in the order the incoming
            // query returns them.
            outputQuery.OuterQuery = $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElements, false)} " +
                                     $"{PsqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, subqueryAlias + "_1")}";

            //Затем заполняем пустые значения
            var selectElementsNew = new List<string>();

            foreach (var field in Context.Fields)
            {
                string f = Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias);
                // Only NULLs are replaced, because COALESCE tests for NULL and no blank-to-NULL
                // step is added here as in the other fill variants.
                if (columnsToFill.Contains(field.ColumnAlias))
                {
                    var is_lastvalue = transformationMode == TransformationMode.lag;
                    // lag takes the last non-NULL value from the first row up to the current one;
                    // the other mode takes the first non-NULL value from the current row onward.
                    // For values [3, NULL, 7, NULL] in sort order, lag gives [3, 3, 7, 7] and the
                    // other mode gives [3, 7, 7, NULL].
                    string direction = is_lastvalue
                        ? $"{PsqlKeyword.UnboundedPreceding} {PsqlKeyword.And} {PsqlKeyword.CurrentRow}"
                        : $"{PsqlKeyword.CurrentRow} {PsqlKeyword.And} {PsqlKeyword.UnboundedFollowing}";

                    string function = is_lastvalue ? OracleKeyword.LastValue : OracleKeyword.FirstValue;

                    //SQL-запрос вида COALESCE(A, LAST_VALUE(A IGNORE NULLS) OVER (ORDER BY B ASC ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW)) AS A
                    var transformedColumn =
                        $"{PsqlKeyword.Coalesce}({f}, {function}({f} {OracleKeyword.IgnoreNulls}) " +
                        $"{PsqlKeyword.Over}({PsqlKeyword.OrderBy} {orderByColumnAlias} {orderType} {PsqlKeyword.Rows} {PsqlKeyword.Between} {direction})) {PsqlKeyword.As} {f}";

                    selectElementsNew.Add(transformedColumn);
                }
                else
                {
                    selectElementsNew.Add(f);
                }
            }

            var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElementsNew, false);

            // This layer uses the bare subqueryAlias, which differs from the _1 suffix of the
            // first layer, so the two nested subqueries get distinct aliases.
            outputQuery.OuterQuery = $"{selectPart} {PsqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, subqueryAlias)}";

            return Task.FromResult(outputQuery);
        }
    }
}
