/*
 * Builds the text of a SELECT query for a sub-dataset. It first validates every input, then writes
 * each select expression on its own indented line with commas between them. After those lines come
 * FROM and the indented source expression, separated by '\n' whatever the platform.
 */
using System;
using System.Text;

namespace ZaldeTec.Infrastructure.Helpers;

public static class SubDatasetQueryFormatHelper
{
    private const string Indent = "    ";

    /// <summary>
    /// Writes a SELECT query from expressions and a FROM expression.
    /// Output format:
    /// "SELECT" + newline + indent + select[0] + "," + newline + indent + select[1]...
    /// Then newline + "FROM" + newline + indent + fromExpression
    /// </summary>
    public static string FormatSubDatasetQuery(List<string> selectExpressions, string fromExpression)
    {
        ArgumentNullException.ThrowIfNull(selectExpressions, nameof(selectExpressions));
        ArgumentException.ThrowIfNullOrEmpty(fromExpression, nameof(fromExpression));
        // An empty list would produce a SELECT with no columns, so it is rejected before any text
        // is built.
        if (selectExpressions.Count == 0) throw new ArgumentException("Select expressions list must not be empty.", nameof(selectExpressions));

        for (int i = 0; i < selectExpressions.Count; i++)
        {
            // The parameter name passed to the exception carries the index, for example
            // "selectExpressions[2]".
            ArgumentException.ThrowIfNullOrEmpty(selectExpressions[i], $"{nameof(selectExpressions)}[{i}]");
        }

        var sb = new StringBuilder();

        sb.Append("SELECT");
        for (int i = 0; i < selectExpressions.Count; i++)
        {
            sb.Append('\n');
            sb.Append(Indent);
            sb.Append(selectExpressions[i]);
            // Only the last expression has no trailing comma. For example, ["a","b"] with "t"
            // gives "SELECT\n    a,\n    b\nFROM\n    t".
            if (i < selectExpressions.Count - 1)
            {
                sb.Append(',');
            }
        }
        sb.Append('\n');
        sb.Append("FROM");
        sb.Append('\n');
        sb.Append(Indent);
        sb.Append(fromExpression);

        return sb.ToString();
    }
}
