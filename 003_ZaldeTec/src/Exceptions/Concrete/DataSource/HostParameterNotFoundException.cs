/*
 * Carries no data beyond BusinessException; the three constructors pass an optional message and an
 * optional inner exception straight to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSource;

public class HostParameterNotFoundException : BusinessException
{
    public HostParameterNotFoundException()
    {
    }

    public HostParameterNotFoundException(string message) : base(message)
    {
    }

    public HostParameterNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
