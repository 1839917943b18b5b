/*
 * Adds a copy of one column under a new name. The copy is appended to the shared field list with
 * the original's data and field types. A new select list re-emits every field, selecting the
 * original column again under the new alias, and the previous outer query becomes an aliased
 * subquery. If the source column is not found, neither the fields nor the query change.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Represents a transformation that duplicates a column.
/// </summary>
public sealed class DuplicateTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DuplicateTransformation"/> class.
    /// </summary>
    /// <param name="context">The base transformation context.</param>
    public DuplicateTransformation(BaseTransformationContext context)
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
        var originalField = fields.GetFieldByTransformationColumn(transformation);

        if (originalField == null)
        {
            return Task.FromResult(queryBuilder);
        }

        // The new field is added before the loop, so it is the last entry and its column appears
        // last in the select list.
        fields.Add(new DataSetFieldViewModel()
            {
                ColumnName = transformation.TransformationParams.NewName,
                ColumnAlias = transformation.TransformationParams.NewName,
                DataType = originalField.DataType,
                FieldType = originalField.FieldType,
            }
        );

        var selectArgs = new List<string>();
        foreach (var field in fields)
        {
            if (field.ColumnName == transformation.TransformationParams.NewName)
            {
                // The copy has no column of its own in the subquery yet, so its value comes from
                // the original field's alias, renamed with AS.
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(originalField.ColumnAlias)}" +
                               $" AS {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
            else if (field.ColumnName == field.ColumnAlias)
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnName)}");
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
        }

        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var innerQueryAlias = GetTransformInnerQueryAlias(transformation);

        queryBuilder.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(queryBuilder.OuterQuery, innerQueryAlias)}";

        return Task.FromResult(queryBuilder);
    }
}
