using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The exception that is thrown when a user does not exist in ActiveDirectory.
/// </summary>
public sealed class CreateUserInfoException : EvvivioObjectNotFoundException
{
    /// <inheritdoc />
    public CreateUserInfoException() { }

    /// <inheritdoc />
    public CreateUserInfoException(string message) : base(message) { }

    /// <inheritdoc />
    public CreateUserInfoException(string message, Exception inner) : base(message, inner) { }
}
