/*
 * Fills gaps in chosen columns for Oracle using window functions over a configured sort order. The
 * incoming query is first wrapped in a SELECT that adds a ROWNUM column in front of the fields.
 * That result is wrapped again in a SELECT that COALESCEs each chosen column with the nearest
 * non-null value. The second SELECT lists only the context fields, so the row-number column does
 * not reach its output.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public class
   FillTransformationOracle(BaseTransformationContext context) : BaseTransformation(context)
{
     public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        // Guards the query builder, the transformation and the field list before any of them is
        // dereferenced.
        ArgumentNullException.ThrowIfNull(outputQuery);

        ArgumentNullException.ThrowIfNull(Context.Transformation, nameof(Context.Transformation));

        ArgumentNullException.ThrowIfNull(Context.Fields, nameof(Context.Fields));

        var parameters = Context.Transformation.TransformationParams;
        // First throws if the OrderBy parameter names no field in the context.
        var orderField =
            Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields.First(x => x.ColumnName == parameters.OrderBy)
                .ColumnAlias);
        var columnAliases = parameters.ColumnAliases;
        var transformationMode = parameters.TransformationMode;

        var direction = parameters.SortType == ConfigSortType.Desc ? "Desc" : "Asc";

        var fillTransformationInnerQueryAlias = GetTransformInnerQueryAlias(Context.Transformation);

        var rowNumFieldAlias = Context.DatabaseHandler.ExpressionBuilder.Field(
            "ROW_NUM_pa306a");

        var selectFields = Context.Fields.Select(f => Context.DatabaseHandler.ExpressionBuilder.Field(f.ColumnAlias).ToString())
            .Prepend($"ROWNUM AS {rowNumFieldAlias}")
            .ToList();

        // The first wrap uses the inner alias plus "_1" so it does not clash with the alias of the
        // second wrap.
        outputQuery.OuterQuery =
            $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectFields, false)} {RootExpressions.FROM.ToString()} { Context.DatabaseHandler.ExpressionBuilder.SubQuery(
                outputQuery.OuterQuery, fillTransformationInnerQueryAlias + "_1")}";

        var forPlainFillQuery = new List<string>();
        foreach (var field in Context.Fields)
        {
            var fieldName = (string)Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias);
            if (columnAliases.Contains(field.ColumnAlias))
            {
                var isUpDirection = transformationMode == TransformationMode.lag;
                var rangeString = isUpDirection
                    ? "UNBOUNDED PRECEDING AND CURRENT ROW"
                    : "CURRENT ROW AND UNBOUNDED FOLLOWING";

                // lag takes LAST_VALUE over rows up to the current one, the nearest earlier
                // non-null. Other modes take FIRST_VALUE over the current row onward, the nearest
                // later one. Example in lag mode over 3, NULL, NULL, 8: gives 3, 3, 3, 8. In the
                // other mode the same input gives 3, 8, 8, 8.
                var lastOrFirstValue = isUpDirection ? "LAST_VALUE" : "FIRST_VALUE";

                // IGNORE NULLS makes the window function skip NULLs. COALESCE leaves rows that
                // already have a value untouched.
                var element = "COALESCE" +
                              $"({fieldName}, {lastOrFirstValue}" +
                              $"({fieldName} IGNORE NULLS) {RootExpressions.OVER.ToString()}" +
                              $"({RootExpressions.ORDER_BY.ToString()} {orderField} {direction} {RootExpressions.ROWS.ToString()} {RootExpressions.BETWEEN.ToString()} {rangeString})) {RootExpressions.AS.ToString()} {fieldName}";
                forPlainFillQuery.Add(element);
            }
            else
            {
                forPlainFillQuery.Add(fieldName);
            }
        }

        var orderByPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(forPlainFillQuery, false);

        outputQuery.OuterQuery =
            $"{orderByPart} {RootExpressions.FROM.ToString()} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, fillTransformationInnerQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
