/*
 * Fills gaps in the chosen columns with the nearest non-empty value along a sort order, for an
 * Apache SQL dialect. Two SELECTs wrap the incoming query. The inner one turns blank strings in
 * the chosen columns into NULL. The outer one replaces each NULL with a value from a window
 * function ordered by the configured field. The other columns pass through unchanged, and the
 * result is returned as the new outer query.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public class
    FillTransformationApache(BaseTransformationContext context) : BaseTransformation(context)
{
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var parameters = Context.Transformation.TransformationParams;
        // First throws if no field's ColumnName equals the OrderBy parameter, so the sort column
        // must be among the current fields.
        var orderField =
            Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields.First(x => x.ColumnName == parameters.OrderBy)
                .ColumnAlias);
        var columnAliases = parameters.ColumnAliases;
        var transformationMode = parameters.TransformationMode;
        var direction = Context.Transformation.TransformationParams.SortType == ConfigSortType.Desc
            ? "Desc"
            : "Asc";

        //добавляем селект часть 
        var replaceEmptyQuery = new QueryBuilder(Context.DatabaseHandler);
        // The chosen columns are cast to string, trimmed and NULLIF'd against '' so that empty or
        // whitespace-only values count as gaps just like NULL. Every field is still selected under
        // its own alias so the outer query can reference it.
        foreach (var field in Context.Fields)
        {
            var fieldName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            var value = columnAliases.Contains(field.ColumnAlias)
                ? $"{RootExpressions.NULLIF.ToString()}({RootExpressions.TRIM}({Context.DatabaseHandler.ExpressionBuilder.CastToString(fieldName, false)}), '')"
                : fieldName;
            replaceEmptyQuery.AddSelectElement(value, fieldName);
        }

        //задаем из части 
        replaceEmptyQuery.FromPart =
            Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, "innerQuery");

        var forPlainFillQuery = new List<string>();
        foreach (var field in Context.Fields)
        {
            var fieldName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";

            if (columnAliases.Contains(field.ColumnAlias))
            {
                // In lag mode the frame runs from the first row to the current one, filling
                // downward from earlier rows. Any other mode uses the current row to the end,
                // taking values from later rows.
                var rangeString = transformationMode == TransformationMode.lag
                    ? "UNBOUNDED PRECEDING AND CURRENT ROW"
                    : "CURRENT ROW AND UNBOUNDED FOLLOWING";
                // COALESCE keeps existing values. LAST_VALUE with TRUE ignores NULLs, so it yields
                // the last non-null value in the frame. Example in lag mode over ordered values 5,
                // '', NULL, 7: the inner step gives 5, NULL, NULL, 7 and this gives 5, 5, 5, 7.
                var element = $"COALESCE({fieldName}, LAST_VALUE({fieldName}, TRUE) OVER " +
                              $"(ORDER BY {orderField} {direction} ROWS BETWEEN {rangeString})) AS {fieldName}";
                forPlainFillQuery.Add(element);
            }
            else
            {
                forPlainFillQuery.Add(fieldName);
            }
        }

        var orderByPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(forPlainFillQuery, false);
        var replaceEmptyQueryAlias = GetTransformInnerQueryAlias(Context.Transformation);

        // The blank-to-NULL query becomes the FROM subquery, so the window functions see NULLs
        // rather than empty strings.
        outputQuery.OuterQuery =
            $"{orderByPart} {RootExpressions.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(replaceEmptyQuery.ToString(), replaceEmptyQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
