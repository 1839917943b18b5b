/*
 * Applies upper- or lower-casing to chosen string columns. It does this by wrapping the incoming
 * outer query in a subquery and selecting every field of the context again, with the chosen ones
 * passed through the expression builder's case function. Columns that are not targeted are passed
 * through unchanged, and the column order follows Context.Fields.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class LetterCaseTransformation : BaseTransformation
{
    public LetterCaseTransformation(BaseTransformationContext context) : base(context) { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<DataSetFieldViewModel> fields = Context.Fields;
        DataSetTransformationViewModel transformation = Context.Transformation;
        TransformParameters parameters = transformation.TransformationParams;

        // Only fields whose ColumnName is listed in the parameters and whose type is String are
        // changed, so a listed numeric column is silently ignored.
        List<DataSetFieldViewModel> targetFields = fields
            .Where(f => parameters.ColumnNames.Contains(f.ColumnName) && f.DataType == DataSetFieldDataType.String)
            .ToList();
        
        // With nothing to change, the query is returned as it came in, without an extra subquery
        // layer.
        if (!targetFields.Any())
        {
            return Task.FromResult(outputQuery);
        }
        
        List<string> selectArgs = new List<string>();

        foreach (DataSetFieldViewModel field in fields)
        {
            string columnName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            if (targetFields.Contains(field))
            {
                // Any direction other than uppercase falls to Lowercase.
                string transform = parameters.TransformationDirection == TransformationDirection.uppercase
                    ? Context.DatabaseHandler.ExpressionBuilder.Uppercase(columnName)
                    : Context.DatabaseHandler.ExpressionBuilder.Lowercase(columnName);
                // Aliasing the cased expression back to the same field name keeps the column
                // header unchanged for later steps.
                selectArgs.Add($"{transform} {Keywords.AS} {columnName}");
            }
            else
            {
                selectArgs.Add(columnName);
            }
        }

        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = GetTransformInnerQueryAlias(transformation);
            
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
            
        return Task.FromResult(outputQuery);
    }
}
