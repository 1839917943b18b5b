/*
 * Recovers column types from its own message. Both constructors pass the message to the base first
 * and then parse it, because Message is only readable after the base has set it.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Etl;

public class IncompatibleColumnTypesException : BusinessException
{
    private string? _columnTypes;

    public string? ColumnTypes => _columnTypes;

    public IncompatibleColumnTypesException(string message) : base(message)
    {
        GetTypesFromMessage();
    }

    public IncompatibleColumnTypesException(string message, Exception inner) : base(message, inner)
    {
        GetTypesFromMessage();
    }

    private void GetTypesFromMessage()
    {
        // The lazy group takes the shortest text between the words, so "types int and text because
        // x" yields "int and text"; no match leaves ColumnTypes null.
        var pattern = @"types\s+(.*?)\s+because";
        var match = Regex.Match(Message, pattern);

        if (match.Success)
        {
            _columnTypes = match.Groups[1].Value;
        }
    }
}
