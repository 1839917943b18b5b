/*
 * Stateless BusinessException subtype; its constructors forward an optional message and an
 * optional inner exception to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Field;

public class FieldAliasNotUniqueException : BusinessException
{
    public FieldAliasNotUniqueException()
    {
    }

    public FieldAliasNotUniqueException(string message) : base(message)
    {
    }

    public FieldAliasNotUniqueException(string message, Exception inner) : base(message, inner)
    {
    }
}
