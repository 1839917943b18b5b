/*
 * Business exception for a missing data set. It carries only a message and an optional inner
 * exception, with no extra fields.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class DataSetNotFoundException : BusinessException
{
    public DataSetNotFoundException()
    {
    }

    public DataSetNotFoundException(string message)
        : base(message)
    {
    }

    public DataSetNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
