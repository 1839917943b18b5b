/*
 * A catch of DataSampleNotSuitException also catches this sealed subtype.
 */
namespace ZaldeTec.Exceptions.Concrete.LogStorages;

public sealed class DataSampleTooSmallException : DataSampleNotSuitException
{
    public DataSampleTooSmallException(string message) : base(message)
    {
    }
}
