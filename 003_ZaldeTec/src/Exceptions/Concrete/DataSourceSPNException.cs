using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The exception that is thrown when a data source has an invalid SPN.
/// </summary>
public class DataSourceSPNException : BusinessException
{
    /// <inheritdoc />
    public DataSourceSPNException() : base() { }

    /// <inheritdoc />
    public DataSourceSPNException(string message) : base(message) { }

    /// <inheritdoc />
    public DataSourceSPNException(string message, Exception inner) : base(message, inner) { }
}
