/*
 * Sealed, with no fields of its own; the constructors hand an optional message and inner exception
 * to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Files;

public sealed class FileHasNoRecordsException : BusinessException
{
    public FileHasNoRecordsException()
    {
    }

    public FileHasNoRecordsException(string message) : base(message)
    {
    }

    public FileHasNoRecordsException(string message, Exception inner) : base(message, inner)
    {
    }
}
