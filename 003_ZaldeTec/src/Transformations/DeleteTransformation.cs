using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Represents a transformation that deletes columns.
/// </summary>
public sealed class DeleteTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteTransformation"/> class.
    /// </summary>
    /// <param name="context">The base transformation context.</param>
    public DeleteTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    /// <summary>
    /// Applies the transformation to the input query asynchronously.
    /// </summary>
    /// <param name="inputQuery">The input read-only query.</param>
    /// <param name="cToken">A cancellation token.</param>
    /// <returns>The resulting query builder with the transformation applied.</returns>
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var queryBuilder = inputQuery.ToQueryBuilder();
        var transformation = Context.Transformation;
        var fields = Context.Fields;

        var fieldsToDelete = fields.GetFieldsByTransformationColumns(transformation);

        // If no field matches, the query and fields are returned as they were.
        if (fieldsToDelete.Count == 0)
        {
            return Task.FromResult(queryBuilder);
        }

        foreach (var field in fieldsToDelete)
        {
            fields.Remove(field);
        }

        // The fields are already removed when this throws, so a query must keep at least one
        // column.
        if (fields.Count == 0)
        {
            throw new TransformationDeleteException();
        }

        // The select list is rebuilt from the remaining fields in their current order.
        var selectArgs = fields
            .Select(field => Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias).ToString())
            .ToList();

        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var orderAlias = GetTransformInnerQueryAlias(transformation);

        queryBuilder.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(queryBuilder.OuterQuery, orderAlias)}";

        return Task.FromResult(queryBuilder);
    }
}
