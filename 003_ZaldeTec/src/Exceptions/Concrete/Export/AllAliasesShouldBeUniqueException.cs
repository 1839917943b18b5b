/*
 * Sealed BusinessException without state; its three constructors forward no message, a message, or
 * a message with an inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Export;

public sealed class AllAliasesShouldBeUniqueException : BusinessException
{
    public AllAliasesShouldBeUniqueException()
    {
    }

    public AllAliasesShouldBeUniqueException(string message) : base(message)
    {
    }

    public AllAliasesShouldBeUniqueException(string message, Exception inner) : base(message, inner)
    {
    }
}
