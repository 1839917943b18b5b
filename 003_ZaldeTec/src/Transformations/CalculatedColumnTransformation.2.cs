/*
 * Appends a formula column: the incoming query becomes a subquery, and the new outer select lists
 * every existing field plus the formula under the new name. The field is first registered as a
 * nullable string. After the database check it takes the type reported for the last result column.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.DataSet;

public sealed class CalculatedColumnTransformation : BaseTransformation
{
    public CalculatedColumnTransformation(TransformationContextWithKerberosFlow context) : base(context) { }

    public override async Task<QueryBuilder?> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var ctx = Context as TransformationContextWithKerberosFlow;

        var outputQuery = inputQuery.ToQueryBuilder();
        // Existing fields are selected by alias so the outer select keeps all subquery columns.
        var selectElements = ctx!.Fields.Select(s => (string)$"{Context!.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias)}")
            .ToList();
        var newField = new DataSetFieldViewModel
        {
            ColumnName = ctx.Transformation.TransformationParams.ColumnName!,
            ColumnAlias = ctx.Transformation.TransformationParams.ColumnName!,
            DataType = DataSetFieldDataType.String,
            FieldType = DataSetFieldType.Calculated,
            Nullable = true
        };
        // Fields is the context's own list, so later steps see the new column; the kept reference
        // lets its type be corrected after the check.
        ctx.Fields.Add(newField);
        selectElements.Add(
            (string)$"{ctx.Transformation.TransformationParams.Formula} AS " +
            $"{Context!.DatabaseHandler.ExpressionBuilder.Field(ctx.Transformation.TransformationParams.ColumnName!)}");

        var selectPart = Context!.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElements, false);
        var innerQueryAlias = GetTransformInnerQueryAlias(ctx.Transformation);
        outputQuery.OuterQuery = (string)$"{selectPart} FROM " +
                                 $"{Context!.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, innerQueryAlias)}";

        var checkedQuery = await ctx.DatabaseHandler.CheckTransformedQuery(outputQuery, ctx.ConnectionString, ctx.Transformation, ctx.KerberosFlow, cToken);
        // The formula column was appended last, so the last checked field carries its type.
        newField.DataType = checkedQuery.QueryData.FieldData.Last().DataType;

        return outputQuery;
    }
}
