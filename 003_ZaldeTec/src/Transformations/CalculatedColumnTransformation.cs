/*
 * Adds a column computed from a formula. The incoming query is wrapped as an aliased subquery, and
 * the outer select lists every existing field alias followed by the formula aliased to the new
 * column name. The new field is appended to the shared field list, then the database handler
 * checks the transformed query and the new field's data type is taken from that result.
 */
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;
using ZaldeTec.Core.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class CalculatedColumnTransformation : BaseTransformation
{
    public CalculatedColumnTransformation(TransformationContextWithKerberosFlow context)
        : base(context) {}

    public override async Task<QueryBuilder> ApplyTransformationAsync(
        ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        // The only constructor takes a TransformationContextWithKerberosFlow, so this cast yields
        // the same object.
        var context = Context as TransformationContextWithKerberosFlow;
        
        var outputQuery = inputQuery.ToQueryBuilder();

        // Built before the new field is added, so the formula column appears once, as the last
        // select item.
        var newSelect = context.Fields.Select(s => (string)
            $"{Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias)}")
            .ToList();

        // Starts as a nullable string field and is corrected after the check below; callers
        // holding the field list see the corrected type.
        var newField = new DataSetFieldViewModel
        {
            ColumnName = context.Transformation.TransformationParams.ColumnName,
            ColumnAlias = context.Transformation.TransformationParams.ColumnName,
            DataType = DataSetFieldDataType.String,
            FieldType = DataSetFieldType.Function,
            Nullable = true
        };
        
        context.Fields.Add(newField);

        newSelect.Add(
            $"{context.Transformation.TransformationParams.Formula} {"AS"} " +
            $"{Context.DatabaseHandler.ExpressionBuilder.Field(context.Transformation.TransformationParams.ColumnName)}");
        
        var select = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(newSelect);

        var innerQueryAlias = GetTransformInnerQueryAlias(context.Transformation);

        outputQuery.OuterQuery =
            $"{@select} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, innerQueryAlias)}";

        var result = await context.DatabaseHandler.CheckTransformedQuery(
            outputQuery, context.ConnectionString, context.Transformation, context.KerberosFlow, cToken);

        // Relies on the formula column being the last select item, as built above.
        newField.DataType = result.QueryData.FieldData.Last().DataType;

        return outputQuery;
    }
}
