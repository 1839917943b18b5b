/*
 * Builds a SqlLoadException message that lists the field names, quoted by the inherited
 * QuoteString, under an explanation line.
 */
namespace ZaldeTec.Exceptions.Concrete;

public sealed class QueryFieldsHandlingException : SqlLoadException
{
    public QueryFieldsHandlingException(IEnumerable<string> fieldNames, string explanation) : base(
        BuildMessage(fieldNames, explanation))
    {
    }

    /// <summary>
    /// Passes no fields and a null explanation, so the fixed no-fields message is used.
    /// </summary>
    public QueryFieldsHandlingException() : this(Enumerable.Empty<string>(), null)
    {
    }

    /// <summary>
    /// Example: fields [a, "b"] with explanation " Bad types " gives "Bad types:\n\"a\",\n\"b\"";
    /// an empty field list gives the fixed text, and a blank explanation gives the fixed prefix.
    /// </summary>
    private static string BuildMessage(IEnumerable<string> fieldNames, string explanation)
    {
        var quotedFields = string.Join(",\n", fieldNames.Select(QuoteString));
        if (quotedFields == string.Empty)
        {
            return "Fields not consistent: error while fields handling";
        }

        if (string.IsNullOrWhiteSpace(explanation))
        {
            return $"error while fields handling" +
                   $" (error while fields handling):\n{quotedFields}";
        }

        explanation = explanation.Trim();
        if (!explanation.EndsWith(':'))
        {
            explanation += ":";
        }

        return explanation + "\n" + quotedFields;
    }
}
