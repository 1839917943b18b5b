using ZaldeTec.Core.Exceptions;
using System;


namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class ApiSPNException : BusinessException
{
    /// <inheritdoc />
    public ApiSPNException() : base() { }

    /// <inheritdoc />
    public ApiSPNException(string message) : base(message) { }

    /// <inheritdoc />
    public ApiSPNException(string message, Exception inner) : base(message, inner) { }
}
