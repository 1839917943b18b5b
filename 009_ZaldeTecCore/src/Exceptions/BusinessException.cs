/*
 * Abstract base for business-rule exceptions. Subclasses can pass no message, a message, or a
 * message with an inner exception.
 */
using System;

namespace ZaldeTec.Core.Exceptions;

public abstract class BusinessException : Exception
{
    protected BusinessException()
    {
    }

    protected BusinessException(string message)
        : base(message)
    {
    }

    protected BusinessException(string message,
        Exception inner)
        : base(message, inner)
    {
    }
}
