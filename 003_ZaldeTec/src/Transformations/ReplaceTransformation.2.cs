/*
 * Replaces a substring in selected string columns by wrapping the input query in an outer SELECT.
 * Target fields are picked by ColumnAliases when that array is non-empty, otherwise by
 * ColumnNames, and only String fields qualify. Each target gets a database-specific replace
 * expression aliased back to its own name, while other fields pass through. An empty or null
 * OldValue switches to a separate handler-built expression.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование замены
/// </summary>
public sealed class ReplaceTransformation : BaseTransformation
{
    public ReplaceTransformation(BaseTransformationContext context) : base(context)
    {
    }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextWithConnection;
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = context.Fields;
        var transformation = context.Transformation;
        var parameters = transformation.TransformationParams;
        var targetFields = parameters.ColumnAliases is not null && parameters.ColumnAliases.Length > 0
            ? fields.Where(f => parameters.ColumnAliases.Contains(f.ColumnAlias) && f.DataType == DataSetFieldDataType.String).ToList()
            : fields.Where(f => parameters.ColumnNames.Contains(f.ColumnName) && f.DataType == DataSetFieldDataType.String).ToList();

        // With no qualifying targets, the input is returned without an extra SELECT layer.
        if (!targetFields.Any())
            return outputQuery;

        var selectArgs = new List<string>();
        foreach (var field in fields)
        {
            var columnName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            if (targetFields.Contains(field))
            {
                if (string.IsNullOrEmpty(parameters.OldValue))
                {
                    // специальный случай: замена пустого значения или null
                    var selectsReplaceEmptyArgs = Context.DatabaseHandler.GetSelectReplaceEmptyOrNullString(columnName, parameters.NewValue);
                    // The handler's string is added without an AS clause here, so any output alias
                    // must come from the handler.
                    selectArgs.Add(selectsReplaceEmptyArgs);
                    continue;
                }

                // Single quotes are doubled before quoting, so O'Brien becomes 'O''Brien', and the
                // literal is passed through ToUnicodeString. A null NewValue yields the empty
                // literal ''.
                var oldValue = Context.DatabaseHandler.ExpressionBuilder.ToUnicodeString("'" + parameters.OldValue.Replace("'", "''") + "'");
                var newValue = Context.DatabaseHandler.ExpressionBuilder.ToUnicodeString("'" + parameters.NewValue?.Replace("'", "''") + "'");
                // The case-sensitivity fragment is fetched with the connection string once per
                // target field. It is appended directly after the column expression inside the
                // replace call.
                var enforceCaseSensitivity = await Context.DatabaseHandler.GetEnforceCaseSensitivityPartAsync(context.ConnectionString, cToken);
                var fieldReplaceSelect = Context.DatabaseHandler.ExpressionBuilder.Replace(columnName + enforceCaseSensitivity, oldValue, newValue);
                selectArgs.Add($"{fieldReplaceSelect} {EvvivioSqlConstants.As} {columnName}");
            }
            else
            {
                selectArgs.Add(columnName);
            }
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outerQueryAlias = GetTransformInnerQueryAlias(transformation);
        outputQuery.OuterQuery = $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";

        return outputQuery;
    }
}
