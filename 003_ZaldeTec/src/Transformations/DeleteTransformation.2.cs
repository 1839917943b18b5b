/*
 * Removes the targeted columns. The fields are dropped from the shared field list, and the
 * remaining fields are reselected from the wrapped incoming query.
 */
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class DeleteTransformation : BaseTransformation
{
    public DeleteTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var fields = Context.Fields;
        var transformation = Context.Transformation;
        var targetFields = fields.GetFieldsByTransformationColumns(transformation);

        // When nothing matches, both the query and the field list stay unchanged.
        if (targetFields.Count == 0) return Task.FromResult(outputQuery);

        foreach (var field in targetFields)
        {
            fields.Remove(field);
        }

        // The removals above have already been applied to the shared list when this throws. It
        // throws when no column would be left to select.
        if (fields.Count == 0)
            throw new TransformationDeleteException();

        // The select follows the order of the remaining fields and uses their aliases.
        var userFieldsToSelect = fields.Select(field =>
                Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias).ToString()
            ).ToList();

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);
        var transformationQueryAlias = GetTransformInnerQueryAlias(transformation);

        outputQuery.OuterQuery =
            $@"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformationQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
