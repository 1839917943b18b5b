/*
 * Sealed BusinessException carrying a nullable, settable query string next to a required message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class QueryHandleException : BusinessException
{
    public string? Query { get; set; }

    public QueryHandleException(string message, string? query) : base(message)
    {
        Query = query;
    }

    public QueryHandleException(string message, string? query, Exception inner) : base(message, inner)
    {
        Query = query;
    }
}
