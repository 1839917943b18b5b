using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The exception that is thrown when not database does not exist.
/// </summary>
public class DatabaseNotExistException : BusinessException
{
    /// <inheritdoc />
    public DatabaseNotExistException() : base() { }

    /// <inheritdoc />
    public DatabaseNotExistException(string message) : base(message) { }

    /// <inheritdoc />
    public DatabaseNotExistException(string message, Exception inner) : base(message, inner) { }
}
