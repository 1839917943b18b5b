/*
 * Replaces the value of each targeted string column with a part of itself. The mode chooses the
 * part: the left or right N characters, an inclusive index range, or the text before or after a
 * delimiter. Each mode is built as an SQL expression through the handler's ExpressionBuilder and
 * is aliased back to the column name over the wrapped incoming query. The method is async because
 * the case-sensitivity fragment used by the delimiter modes is fetched through the connection
 * string.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class ExtractionTransformation : BaseTransformation
{
    public ExtractionTransformation(TransformationContextWithConnection context)
        : base(context)
    {
    }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = (Context as TransformationContextWithConnection)!;

        var outputQuery = inputQuery.ToQueryBuilder();
        var parameters = context.Transformation.TransformationParams;

        // Only fields whose name is listed and whose type is String are changed. Listed columns of
        // any other type are passed through.
        var targetFields = context.Fields.Where(f => parameters.ColumnNames.Contains(f.ColumnName) && f.DataType == DataSetFieldDataType.String).ToList();

        if (!targetFields.Any()) return outputQuery;

        var userFieldsToSelect = new List<string>();
        var mode = parameters.TransformationMode;

        // The length is inclusive of both ends. For example, StartIndex 3 and EndIndex 7 give 7 −
        // 3 + 1 = 5 characters. In between mode both indexes must be set, otherwise .Value throws.
        string? expectedLength = parameters.TransformationMode == TransformationMode.between ?
            (parameters.EndIndex!.Value - parameters.StartIndex!.Value + 1).ToString()
            : null;

        // The fragment is fetched once per call and appended to the column in both delimiter
        // modes, so the position search uses that collation.
        string enforcedCaseSensitivityPart =
            await context.DatabaseHandler.GetEnforceCaseSensitivityPartAsync(context.ConnectionString, cToken);

        // The delimiter becomes a quoted SQL string literal, with embedded single quotes doubled.
        // For example, a'b becomes 'a''b'.
        string? delimiter = parameters.TransformationMode is TransformationMode.before_delimiter or TransformationMode.after_delimiter ?
            context.DatabaseHandler.ExpressionBuilder.ToUnicodeString("'" + parameters.Delimiter?.Replace("'", "''") + "'")
            : null;

        foreach (var field in context.Fields)
        {
            string column = $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}";
            if (targetFields.Contains(field))
            {
                string result;
                switch (mode)
                {
                    case TransformationMode.left:
                        result = context.DatabaseHandler.ExpressionBuilder.Left(
                            column,
                            parameters.Count!.ToString()!);
                        break;
                    case TransformationMode.right:
                        result = context.DatabaseHandler.ExpressionBuilder.Right(
                            column,
                            parameters.Count!.ToString()!);
                        break;
                    case TransformationMode.between:
                        result = context.DatabaseHandler.ExpressionBuilder.Substring(
                            column,
                            parameters.StartIndex!.ToString()!,
                            expectedLength!
                        );
                        break;
                    // The delimiter is appended to the value so the search always finds a 1-based
                    // position. For "ab-cd" and "-" the position is 3, so LEFT takes 2 characters
                    // and gives "ab". For "abc" the string searched is "abc-", the position is 4,
                    // and the whole value "abc" is kept.
                    case TransformationMode.before_delimiter:
                        result =
                            context.DatabaseHandler.ExpressionBuilder.Concat(column + enforcedCaseSensitivityPart,
                                delimiter!);
                        result =
                            $"{context.DatabaseHandler.ExpressionBuilder.Position(result, delimiter!)} - 1";
                        result = context.DatabaseHandler.ExpressionBuilder.Left(column, result);
                        break;
                    // Reversing both the value and the delimiter turns the last occurrence into
                    // the first one. For "ab-cd", the string searched is "dc-ba-", the position is
                    // 3, and RIGHT takes 2 characters, giving "cd", the text after the last
                    // delimiter. An appended delimiter also keeps a value with no delimiter whole.
                    case TransformationMode.after_delimiter:
                        var reversedDelimiter = context.DatabaseHandler.ExpressionBuilder.Reverse(delimiter!);
                        result = context.DatabaseHandler.ExpressionBuilder.Reverse(column + enforcedCaseSensitivityPart);
                        result = context.DatabaseHandler.ExpressionBuilder.Concat(result, reversedDelimiter);
                        result =
                            $"{context.DatabaseHandler.ExpressionBuilder.Position(result, reversedDelimiter)} - 1";
                        result = context.DatabaseHandler.ExpressionBuilder.Right(column, result);
                        break;
                    default:
                        // Any mode other than the five handled ones throws.
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                // The result keeps the column's name, and the field's DataType is not changed.
                userFieldsToSelect.Add($"{result} {Sql.As} {column}");
            }
            else
            {
                userFieldsToSelect.Add(column);
            }
        }

        var selectPart =
            Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);

        string transformationQueryAlias = GetTransformInnerQueryAlias(context.Transformation);

        outputQuery.OuterQuery =
            $"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformationQueryAlias)}";

        return outputQuery;
    }
}
