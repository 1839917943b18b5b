/*
 * A BusinessException subtype with no fields; the constructors forward nothing, a message, or a
 * message plus inner exception to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSource;

public class PortParameterNotFoundException : BusinessException
{
    public PortParameterNotFoundException()
    {
    }

    public PortParameterNotFoundException(string message) : base(message)
    {
    }

    public PortParameterNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
