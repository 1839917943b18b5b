/*
 * Unsealed BusinessException base that gives subclasses the quote constant and QuoteString for
 * building messages.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class SqlLoadException : BusinessException
{
    protected const string MESSAGE_QUOTE = "\"";

    public SqlLoadException()
    {
    }

    public SqlLoadException(string message) : base(message)
    {
    }

    public SqlLoadException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Trims, then wraps the text in double quotes unless it is already wrapped: " a " becomes
    /// "\"a\"". A lone quote character counts as wrapped and stays as is.
    /// </summary>
    protected static string QuoteString(string str)
    {
        str = str.Trim();
        return str.StartsWith(MESSAGE_QUOTE) && str.EndsWith(MESSAGE_QUOTE) ? str : MESSAGE_QUOTE + str + MESSAGE_QUOTE;
    }
}
