/*
 * Sealed BusinessException whose three constructors pass an optional message and an optional inner
 * exception to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Import;

public sealed class DirectoryDoesNotExistException : BusinessException
{
    public string FormulaName { get; }

    public DirectoryDoesNotExistException()
    {
    }

    public DirectoryDoesNotExistException(string message) : base(message)
    {
    }

    public DirectoryDoesNotExistException(string message, Exception inner) : base(message, inner)
    {
    }
}
