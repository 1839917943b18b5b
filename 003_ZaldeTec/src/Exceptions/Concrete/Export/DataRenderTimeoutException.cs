/*
 * Sealed and stateless; the constructors pass an optional message and optional inner exception
 * through to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Export;

public sealed class DataRenderTimeoutException : BusinessException
{
    public DataRenderTimeoutException()
    {
    }

    public DataRenderTimeoutException(string message) : base(message)
    {
    }

    public DataRenderTimeoutException(string message, Exception inner) : base(message, inner)
    {
    }
}
