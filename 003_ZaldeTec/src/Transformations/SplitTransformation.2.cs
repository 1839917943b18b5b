/*
 * Splits one column by a delimiter into Count new string columns. The source field is removed from
 * the shared field list, and the remaining fields are selected from the wrapped input query. For
 * each part, a handler-built split expression is appended along with a matching new field. Later
 * steps therefore see the new columns instead of the original.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование разделения
/// </summary>
public sealed class SplitTransformation : BaseTransformation
{
    public SplitTransformation(BaseTransformationContext context) : base(context)
    { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var transform = Context.Transformation;
        var field = fields.GetFieldByTransformationColumn(transform);
        // Removing the field here also leaves it out of the outer SELECT, so the original column
        // is not in the output.
        fields.Remove(field);

        var selectArgs = fields.Select(field => $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}")
            .ToList();

        // Parts are numbered from 1 to Count inclusive: alias Address with Count 3 yields Address
        // (1), Address (2) and Address (3), while Count 0 adds none.
        var countOfPack = 1;
        while (countOfPack <= transform.TransformationParams.Count)
        {
            var newField = new DataSetFieldViewModel
            {
                ColumnName = $"{field.ColumnName} ({countOfPack})",
                ColumnAlias = $"{field.ColumnAlias} ({countOfPack})",
                DataType = DataSetFieldDataType.String,
                FieldType = DataSetFieldType.Transformation
            };
            // Each part is selected from the source column's alias and named with the new field's
            // alias, so the SELECT and the field list stay in step.
            var newFieldSelect = Context.DatabaseHandler.SplitNewColumn(transform.TransformationParams.Delimiter, field.ColumnAlias, newField.ColumnAlias, countOfPack);

            selectArgs.Add(newFieldSelect);

            fields.Add(newField);

            countOfPack++;
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outerQueryAlias = GetTransformInnerQueryAlias(transform);
        outputQuery.OuterQuery = $"{selectPart} FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
