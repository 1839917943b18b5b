/*
 * Builds a query step that upper-cases or lower-cases chosen string columns. It wraps the incoming
 * query as a subquery and selects every current field from it. The case function is applied only
 * to fields whose ColumnName is listed in the parameters and whose type is String. All other
 * fields pass through unchanged.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование регистра данных
/// </summary>
public sealed class LetterCaseTransformation : BaseTransformation
{
    public LetterCaseTransformation(BaseTransformationContext context) : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var transform = Context.Transformation;
        var parameters = transform.TransformationParams;
        // Non-string columns named in ColumnNames are skipped. If none qualify, the method returns
        // the input query unwrapped, with no extra SELECT layer.
        var stringFields = fields.Where(f => parameters.ColumnNames.Contains(f.ColumnName) && f.DataType == DataSetFieldDataType.String).ToList();

        if (!stringFields.Any())
            return Task.FromResult(outputQuery);

        var selectArgs = new List<string>();
        foreach (var field in fields)
        {
            // The quoted alias is both the source expression and the output name, so a cased
            // column keeps its alias.
            var columnName = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";

            if (stringFields.Contains(field))
            {
                // Only a direction equal to uppercase upper-cases. Any other value after
                // GetValueOrDefault lower-cases.
                var fieldSelect = parameters.TransformationDirection.GetValueOrDefault() == TransformationDirection.uppercase
                    ? Context.DatabaseHandler.ExpressionBuilder.Uppercase(columnName)
                    : Context.DatabaseHandler.ExpressionBuilder.Lowercase(columnName);
                selectArgs.Add($"{fieldSelect} {EvvivioSqlConstants.As} {columnName}");
            }
            else
            {
                selectArgs.Add(columnName);
            }
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outterQueryAlias = GetTransformInnerQueryAlias(transform);
        outputQuery.OuterQuery = $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outterQueryAlias)}";

        return Task.FromResult(outputQuery);
    }
}
