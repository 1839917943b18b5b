using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class EntityException : BusinessException
{
    /// <inheritdoc />
    public EntityException() : base() { }

    /// <inheritdoc />
    public EntityException(string message) : base(message) { }

    /// <inheritdoc />
    public EntityException(string message, Exception inner) : base(message, inner) { }
}
