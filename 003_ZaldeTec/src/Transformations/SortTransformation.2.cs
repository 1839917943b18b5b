/*
 * Orders the dataset by one column. The input query is wrapped as a subquery and every current
 * field is selected from it. An ORDER BY on the matched field is appended, followed by the
 * handler's sort-direction and default-offset fragments. If no field matches the transformation,
 * the query is returned unchanged.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование сортировки
/// </summary>
public sealed class SortTransformation : BaseTransformation
{
    public SortTransformation(BaseTransformationContext context) : base(context)
    { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var transform = Context.Transformation;
        var field = fields.GetFieldByTransformationColumn(transform);

        if (field is null)
            return Task.FromResult(outputQuery);

        var selectColumns = new List<string>();
        foreach (var column in fields) selectColumns.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(column.ColumnAlias)}");

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectColumns, false);

        var outerQueryAlias = GetTransformInnerQueryAlias(transform);

        var sortType = transform.TransformationParams.SortType;
        // When name and alias are equal both branches give the same string, so ordering is always
        // by the alias the subquery exposes.
        var orderColumnName = field.ColumnName == field.ColumnAlias ? field.ColumnName : field.ColumnAlias;

        // The handler's default-offset fragment follows the sort direction at the end of the outer
        // query.
        outputQuery.OuterQuery =
            $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)} {EvvivioSqlConstants.OrderBy} {Context.DatabaseHandler.ExpressionBuilder.Field(orderColumnName)} {Context.DatabaseHandler.ExpressionBuilder.GetSortOrderPart(sortType.GetValueOrDefault())} {Context.DatabaseHandler.GetDefaultOffset()}";

        return Task.FromResult(outputQuery);
    }
}
