/*
 * Abstract base for domain exceptions, so callers can catch them apart from other exceptions. Its
 * protected constructors forward the message and inner exception to Exception.
 */
namespace ZALDETEC.ExternalUserImport.Exceptions;

public abstract class BusinessException : Exception
{
    protected BusinessException()
    {
    }

    protected BusinessException(string message) : base(message)
    {
    }

    protected BusinessException(string message, Exception inner) : base(message, inner)
    {
    }
}
