/*
 * Orders the result by one field. It wraps the current outer query in a subquery that re-selects
 * every field by alias, then appends ORDER BY on the matched field, the sort direction, and the
 * handler's default offset clause.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class SortTransformation : BaseTransformation
{
    public SortTransformation(BaseTransformationContext context) : base(context) { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<DataSetFieldViewModel> fields = Context.Fields;
        DataSetTransformationViewModel transformation = Context.Transformation;
        DataSetFieldViewModel? field = TransformationExtensions.GetFieldByTransformationColumn(fields, transformation);
           
        // When no field matches the transformation's column, the query is returned unchanged.
        if (field == null)
        {
            return Task.FromResult(outputQuery);
        }

        List<string> selectArgs = fields.Select(s => $"{Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias)}").ToList();
        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = GetTransformInnerQueryAlias(transformation);
        string sortField = field.ColumnName == field.ColumnAlias ? field.ColumnName : field.ColumnAlias;
            
        // A null SortType falls back to the enum's default value. The default offset clause is
        // appended after the sort direction.
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)} {Keywords.ORDER_BY} {Context.DatabaseHandler.ExpressionBuilder.Field(sortField)} {Context.DatabaseHandler.ExpressionBuilder.GetSortOrderPart(transformation.TransformationParams.SortType.GetValueOrDefault())} {Context.DatabaseHandler.GetDefaultOffset()}";
            
        return Task.FromResult(outputQuery);
    }
}
