/*
 * Keeps only the columns listed in ColumnAliases. Every other field is removed from the shared
 * field list, and the outer select over the wrapped subquery names only the listed aliases.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class DeleteOtherTransformation : BaseTransformation
{
    public DeleteOtherTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var transformation = Context.Transformation;

        // The list is materialized first because removing items while enumerating Context.Fields
        // directly would throw.
        var doesNotContainFunc = fields.Where(f => !transformation.TransformationParams.ColumnAliases.Contains(f.ColumnAlias)).ToList();

        foreach (var field in doesNotContainFunc)
        {
            fields.Remove(field);
        }

        var userFieldsToSelect = new List<string>();
        // The select list comes from the parameter list, not from the remaining fields. It
        // therefore follows the order of ColumnAliases and contains each listed alias, including
        // aliases that match no field.
        userFieldsToSelect.AddRange(
            transformation.TransformationParams.ColumnAliases.Select(identifier =>
                Context.DatabaseHandler.ExpressionBuilder.Field(identifier).ToString()
            )
        );

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);
        string transformationQueryAlias = GetTransformInnerQueryAlias(transformation);

        outputQuery.OuterQuery = $"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformationQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
