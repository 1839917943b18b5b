/*
 * Signals an unloaded data set without state of its own; each constructor only forwards an
 * optional message and inner exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSet;

public class DataSetIsNotLoadedException : BusinessException
{
    public DataSetIsNotLoadedException()
    {
    }

    public DataSetIsNotLoadedException(string message) : base(message)
    {
    }

    public DataSetIsNotLoadedException(string message, Exception inner) : base(message, inner)
    {
    }
}
