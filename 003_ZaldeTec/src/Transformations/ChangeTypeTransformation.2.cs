/*
 * Applies a single change-type transformation. The incoming query is wrapped as a subquery, every
 * field is reselected, and the target column is replaced by a cast that uses the transformation's
 * culture and pattern. The target field's DataType is then updated so later transformations see
 * the new type.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class ChangeTypeTransformation : BaseTransformation
{
    public ChangeTypeTransformation(TransformationContextWithDataSource context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        var context = (Context as TransformationContextWithDataSource)!;

        var fields = context.Fields;
        var databaseHandler = context.DatabaseHandler;
        var transformation = context.Transformation;
        var targetField = fields.GetFieldByTransformationColumn(transformation);
        // When no field matches, the query is returned as it came in and no type is changed.
        if (targetField == null) return Task.FromResult(inputQuery.ToQueryBuilder());

        var userFieldsToSelect = new List<string>();
        // Fields are matched by ColumnName, and the cast always uses targetField.DataType as the
        // source type.
        foreach (var field in fields)
            if (field.ColumnName == targetField.ColumnName)
            {
                var transformationParameters = transformation.TransformationParams;
                userFieldsToSelect.Add(databaseHandler.GetCastedColumnNameSelectArgument(
                    field.ColumnAlias,
                    transformationParameters.NewType ?? field.DataType,
                    targetField.DataType,
                    dataSource: context.DataSource,
                    cultureName: transformationParameters.Culture,
                    pattern: transformationParameters.Pattern
                ));
            }
            else
            {
                userFieldsToSelect.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }

        // The type is updated only after the cast expression is built, because the cast needs the
        // old type.
        targetField.DataType =
            transformation.TransformationParams.NewType ?? targetField.DataType;

        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);

        string transformationQueryAlias = GetTransformInnerQueryAlias(transformation);

        var outputQuery = inputQuery.ToQueryBuilder();

        outputQuery.OuterQuery =
            $@"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(
                outputQuery.OuterQuery,
                transformationQueryAlias)
            }";

        return Task.FromResult(outputQuery);
    }
}
