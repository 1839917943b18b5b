using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class AccessDeniedException : BusinessException
{
    /// <inheritdoc />
    public AccessDeniedException() : base() { }

    /// <inheritdoc />
    public AccessDeniedException(string message) : base(message) { }

    /// <inheritdoc />
    public AccessDeniedException(string message, Exception inner) : base(message, inner) { }
}
