/*
 * Replaces text inside the chosen string columns. It wraps the incoming outer query in a subquery
 * and re-selects every field, with targeted fields passed through a replace expression. The
 * case-sensitivity suffix comes from the database, which is why the method is asynchronous and
 * needs a context that carries a connection string. When no column qualifies, the query is
 * returned without a new layer.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class ReplaceTransformation : BaseTransformation
{
    public ReplaceTransformation(BaseTransformationContext context) : base(context) { }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        // The connection string used for the case-sensitivity lookup exists only on this context
        // subtype.
        TransformationContextWithConnection context = Context as TransformationContextWithConnection;
        
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<DataSetFieldViewModel> fields = context.Fields;
        DataSetTransformationViewModel transformation = context.Transformation;
        TransformParameters parameters = transformation.TransformationParams;

        List<DataSetFieldViewModel> targetFields;

        // When the parameters list any column aliases, they take precedence, and ColumnNames is
        // consulted only when the alias list is null or empty. In both cases only String fields
        // qualify.
        if (parameters.ColumnAliases != null && parameters.ColumnAliases.Length > 0)
        {
            targetFields = fields
                .Where(f => parameters.ColumnAliases.Contains(f.ColumnAlias) && f.DataType == DataSetFieldDataType.String)
                .ToList();
        }
        else
        {
            targetFields = fields
                .Where(f => parameters.ColumnNames.Contains(f.ColumnName) && f.DataType == DataSetFieldDataType.String)
                .ToList();
        }
        
        if (!targetFields.Any())
        {
            return outputQuery;
        }
        
        List<string> selectArgs = new List<string>();
        foreach (DataSetFieldViewModel field in fields)
        {
            string columnName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            if (targetFields.Contains(field))
            {
                // An empty or null old value is handled by a separate handler expression. That
                // expression is added without the AS clause used in the other branch.
                if (string.IsNullOrEmpty(parameters.OldValue))
                {
                    string transform = Context.DatabaseHandler.GetSelectReplaceEmptyOrNullString(columnName, parameters.NewValue);
                    selectArgs.Add(transform);
                }
                else
                {
                    // Doubling single quotes keeps the value a valid SQL literal: O'Brien becomes
                    // 'O''Brien' before the unicode wrapping.
                    string oldValue = (string)Context.DatabaseHandler.ExpressionBuilder.ToUnicodeString("'" + parameters.OldValue.Replace("'", "''") + "'");
                    // A null NewValue concatenates to '' and so replaces matches with an empty
                    // string.
                    string newValue = (string)Context.DatabaseHandler.ExpressionBuilder.ToUnicodeString("'" + parameters.NewValue?.Replace("'", "''") + "'");
                    
                    // This is awaited once for each targeted field. The suffix is appended to the
                    // column so the replace is matched under the case rule the handler returns.
                    string enforceCaseAddition =
                        await Context.DatabaseHandler.GetEnforceCaseSensitivityPartAsync(context.ConnectionString, cToken);
                    
                    string transform = (string)Context.DatabaseHandler.ExpressionBuilder.Replace(
                        columnName + enforceCaseAddition, oldValue,
                        newValue);
                    // The result is aliased back to the original column name so the header does
                    // not change.
                    selectArgs.Add($"{transform} {Keywords.AS} {columnName}");
                }
            }
            else
            {
                selectArgs.Add(columnName);
            }
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = GetTransformInnerQueryAlias(transformation);
            
        //we finalize our instruction
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
            
        return outputQuery;
    }
}
