/*
 * Unsealed base for DataSampleTooSmallException; a message is required.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.LogStorages;

public class DataSampleNotSuitException : BusinessException
{
    public DataSampleNotSuitException(string message) : base(message)
    {
    }
}
