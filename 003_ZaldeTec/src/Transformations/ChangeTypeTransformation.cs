/*
 * Casts one column of the query to the type named by a single transformation and records that type
 * on the field. It finds the field and builds a select list in which only that column is replaced
 * by a cast expression, while every other field passes through by alias. The previous outer query
 * becomes an aliased subquery of the same builder. When no field matches, the query and fields are
 * returned unchanged.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Provides a transformation for changing data types.
/// </summary>
public sealed class ChangeTypeTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeTypeTransformation"/> class.
    /// </summary>
    /// <param name="context">The transformation context.</param>
    public ChangeTypeTransformation(TransformationContextWithDataSource context)
        : base(context)
    {
    }

    /// <summary>
    /// Applies the transformation to the input query asynchronously.
    /// </summary>
    /// <param name="inputQuery">The input query.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>The query builder with the transformation applied.</returns>
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextWithDataSource;
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = context!.Fields;
        var databaseHandler = context.DatabaseHandler;
        var transformation = context.Transformation;
        var field = fields.GetFieldByTransformationColumn(transformation);

        if (field == null)
        {
            return Task.FromResult(outputQuery);
        }

        var selectArgs = new List<string>();
        foreach (var tempField in fields)
        {
            if (tempField.ColumnName == field.ColumnName)
            {
                var transformParams = transformation.TransformationParams;
                // The arguments go as new type, then old type. A null NewType makes the target
                // equal the current type, so the column still goes through the handler's cast.
                selectArgs.Add(databaseHandler.GetCastedColumnNameSelectArgument(
                        tempField.ColumnAlias, transformParams.NewType ?? tempField.DataType, field.DataType, context.DataSource,
                        transformParams.Culture, transformParams.Pattern
                    )
                );
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(tempField.ColumnAlias)}");
            }
        }

        // The field's type changes only after the select list is built, so the cast above used the
        // type the column had before this step.
        var newFieldType = transformation.TransformationParams.NewType;
        if (newFieldType != null)
        {
           field.DataType = transformation.TransformationParams.NewType!.Value;
        }

        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var orderAlias = GetTransformInnerQueryAlias(transformation);

        outputQuery.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, orderAlias)}";

        return Task.FromResult(outputQuery);
    }
}
