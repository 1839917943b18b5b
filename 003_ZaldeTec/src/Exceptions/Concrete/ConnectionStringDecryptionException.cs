/*
 * Signals a failed connection-string decryption. The parameterless and inner-exception
 * constructors fall back to the shared default text unless the caller supplies a message.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class ConnectionStringDecryptionException : BusinessException
{
    private const string MESSAGE = "Cannot decrypt connection string.";

    /// <inheritdoc />
    public ConnectionStringDecryptionException() : base(MESSAGE) { }

    /// <inheritdoc />
    public ConnectionStringDecryptionException(string message) : base(message) { }

    /// <inheritdoc />
    public ConnectionStringDecryptionException(Exception inner, string message = MESSAGE) : base(message, inner) { }
}
