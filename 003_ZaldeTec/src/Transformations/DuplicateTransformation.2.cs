/*
 * Adds a copy of an existing column under NewName. A new field is appended to the shared field
 * list with the source field's types. The wrapped query then selects the source column again,
 * aliased as the new name, next to all existing columns.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class DuplicateTransformation : BaseTransformation
{
    public DuplicateTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;

        var transformation = Context.Transformation;

        var sourceField = fields.GetFieldByTransformationColumn(transformation);

        // An unmatched source column leaves the query and the fields untouched.
        if (sourceField == null)
            return Task.FromResult(outputQuery);

        // The new field's name and alias are both NewName, and it takes the data type and field
        // type of the source field.
        fields.Add(
            new DataSetFieldViewModel
            {
                ColumnName = transformation.TransformationParams.NewName,
                ColumnAlias = transformation.TransformationParams.NewName,
                DataType = sourceField.DataType,
                FieldType = sourceField.FieldType
            }
        );

        var userFieldsToSelect = new List<string>();
        foreach (var field in fields)
        {
            // Every field whose ColumnName equals NewName selects the source column's value. The
            // newly added field always matches this test.
            if (field.ColumnName == transformation.TransformationParams.NewName)
                userFieldsToSelect.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(sourceField.ColumnAlias)} {Sql.As} {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            else if (field.ColumnName == field.ColumnAlias)
                userFieldsToSelect.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnName)}");
            else
                userFieldsToSelect.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);
        string transformationQueryAlias = GetTransformInnerQueryAlias(transformation);

        outputQuery.OuterQuery = $"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformationQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
