/*
 * Sealed BusinessException without fields; the constructors pass an optional message and inner
 * exception through.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class QueryConstructionException : BusinessException
{
    public QueryConstructionException()
    {
    }

    public QueryConstructionException(string message) : base(message)
    {
    }

    public QueryConstructionException(string message, Exception inner) : base(message, inner)
    {
    }
}
