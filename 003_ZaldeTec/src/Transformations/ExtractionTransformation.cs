/*
 * Replaces the values of chosen text columns with a part of each value. The part can be a fixed
 * number of leading or trailing characters, a range by start and end index, or the text before the
 * first or after the last occurrence of a delimiter. Only fields whose name is listed in the
 * parameters and whose type is String are changed; each result keeps the field's own identifier,
 * and every other field passes through. The delimiter modes ask the database handler, using the
 * connection string, for a case-sensitivity suffix applied to the searched value. The previous
 * outer query is wrapped as an aliased subquery.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.DataHandlers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Represents a transformation that handles text column extraction.
/// </summary>
public sealed class ExtractionTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExtractionTransformation"/> class.
    /// </summary>
    /// <param name="context">The transformation context with connection information.</param>
    public ExtractionTransformation(TransformationContextWithConnection context)
        : base(context)
    {
    }

    /// <summary>
    /// Applies the transformation to the input query.
    /// </summary>
    /// <param name="inputQuery">The input read-only query.</param>
    /// <param name="cToken">A cancellation token.</param>
    /// <returns>The resulting query builder with the transformation applied.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the transformation mode is not supported.</exception>
    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextWithConnection;
        var outputQuery = inputQuery.ToQueryBuilder();

        var parameters = context!.Transformation.TransformationParams;
        var targetFields = context.Fields.Where(
            f => parameters.ColumnNames!.Contains(f.ColumnName) && f.DataType is DataSetFieldDataType.String).ToList();

        // With no matching text column the query is returned as is, before the mode is checked, so
        // an unsupported mode throws only when a target exists.
        if (!targetFields.Any())
        {
            return outputQuery;
        }
        
        var selectArgs = new List<string>();
        
        var mode = parameters.TransformationMode;
        var collate = await context.DatabaseHandler.GetEnforceCaseSensitivityPartAsync(context.ConnectionString, cToken);
        // This is the substring length for the inclusive index range: StartIndex 2 and EndIndex 4
        // give 4 - 2 + 1 = 3 characters.
        var count = mode is TransformationMode.between ? parameters.EndIndex!.Value - parameters.StartIndex!.Value + 1 : 0;
        
        string? delimiter = null;
        if (mode is TransformationMode.before_delimiter or TransformationMode.after_delimiter)
        {
            // Single quotes are doubled so the delimiter stays one SQL string literal: a delimiter
            // a'b becomes 'a''b'.
            var delimiterLiteral = parameters.Delimiter?.Replace("'", "''");
            delimiter = context.DatabaseHandler.ExpressionBuilder.ToUnicodeString($"'{delimiterLiteral}'");
        }
        
        foreach (var field in context.Fields)
        {
            var fieldRepresentation = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            if (targetFields.Contains(field))
            {
                string expression;
                switch (mode)
                {
                    case TransformationMode.left:
                        expression = context.DatabaseHandler.ExpressionBuilder.Left(
                            fieldRepresentation, parameters.Count.ToString()!);
                        break;

                    case TransformationMode.right:
                        expression = context.DatabaseHandler.ExpressionBuilder.Right(
                            fieldRepresentation, parameters.Count.ToString()!);
                        break;
                    
                    case TransformationMode.between:
                        expression = context.DatabaseHandler.ExpressionBuilder.Substring(
                            fieldRepresentation, parameters.StartIndex.ToString()!, count.ToString());
                        break;
                    
                    case TransformationMode.before_delimiter:
                        // The delimiter is appended to the value so it is always found; for a
                        // value without the delimiter, the position falls just past the end and
                        // the whole value is kept. For ab-cd and -, the search runs on ab-cd-,
                        // finds position 3 if Position is 1-based, and LEFT of 3 - 1 = 2 gives ab.
                        expression = context.DatabaseHandler.ExpressionBuilder.Concat(
                            fieldRepresentation + collate, delimiter!);
                        expression = $"{context.DatabaseHandler.ExpressionBuilder.Position(expression, delimiter!)} - 1";
                        expression = context.DatabaseHandler.ExpressionBuilder.Left(fieldRepresentation, expression);
                        break;

                    case TransformationMode.after_delimiter:
                        // Reversing both value and delimiter turns the last occurrence into the
                        // first. ab-cd becomes dc-ba; with the reversed delimiter appended, the
                        // hit is at 3, and RIGHT 2 gives cd.
                        var reversedDelimiter = context.DatabaseHandler.ExpressionBuilder.Reverse(delimiter!);
                        expression = context.DatabaseHandler.ExpressionBuilder.Reverse(fieldRepresentation + collate);
                        expression = context.DatabaseHandler.ExpressionBuilder.Concat(expression, reversedDelimiter);
                        expression = $"{context.DatabaseHandler.ExpressionBuilder.Position(expression, reversedDelimiter)} - 1";
                        expression = context.DatabaseHandler.ExpressionBuilder.Right(fieldRepresentation, expression);
                        break;
                    
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                // Aliasing the expression with the field's own identifier keeps the column name
                // unchanged for later steps.
                selectArgs.Add($"{expression} {SqlKeyword.As} {fieldRepresentation}");
                continue;
            }
            
            selectArgs.Add(fieldRepresentation);
        }
        
        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var orderAlias = GetTransformInnerQueryAlias(context.Transformation);

        outputQuery.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, orderAlias)}";

        return outputQuery;
    }
}
