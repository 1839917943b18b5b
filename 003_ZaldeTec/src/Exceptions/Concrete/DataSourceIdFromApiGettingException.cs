using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The exception that is thrown when getting sourceId from DataSource API.
/// </summary>
public sealed class DataSourceIdFromApiGettingException : BusinessException
{
    /// <inheritdoc />
    public DataSourceIdFromApiGettingException() : base() { }

    /// <inheritdoc />
    public DataSourceIdFromApiGettingException(string message) : base(message) { }

    /// <inheritdoc />
    public DataSourceIdFromApiGettingException(string message, Exception inner) : base(message, inner) { }
}
