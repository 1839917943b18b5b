using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The exception that is thrown when get DelegatedTGS ticket.
/// </summary>
public sealed class DelegatedTGSException : BusinessException
{
    /// <inheritdoc />
    public DelegatedTGSException() : base() { }

    /// <inheritdoc />
    public DelegatedTGSException(string message) : base(message) { }

    /// <inheritdoc />
    public DelegatedTGSException(string message, Exception inner) : base(message, inner) { }
}
