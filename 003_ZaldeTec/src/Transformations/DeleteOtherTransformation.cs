using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Represents a transformation that deletes other columns.
/// </summary>
public sealed class DeleteOtherTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteOtherTransformation"/> class.
    /// </summary>
    /// <param name="context">The base transformation context.</param>
    public DeleteOtherTransformation(BaseTransformationContext context)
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
        var fields = Context.Fields;
        var transformation = Context.Transformation;

        // Only fields whose alias appears in ColumnAliases are kept. ColumnAliases must not be
        // null. ToList is needed because the source list is modified below.
        var fieldsToDelete = fields
            .Where(field => !transformation.TransformationParams.ColumnAliases!.Contains(field.ColumnAlias))
            .ToList();

        foreach (var field in fieldsToDelete)
        {
            // Removing from the shared field list means later steps see only the kept columns.
            fields.Remove(field);
        }

        var selectArgs = new List<string>();
        // Output columns follow the order of ColumnAliases, not the field list.
        selectArgs.AddRange(transformation.TransformationParams.ColumnAliases!.Select(identifier => Context.DatabaseHandler.ExpressionBuilder.Field(identifier).ToString()));

        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var orderAlias = GetTransformInnerQueryAlias(transformation);

        queryBuilder.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(queryBuilder.OuterQuery, orderAlias)}";

        return Task.FromResult(queryBuilder);
    }
}
