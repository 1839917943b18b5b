using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSource;

/// <summary>
/// Derives from BusinessException directly, outside the EvvivioObjectNotFoundException hierarchy.
/// </summary>
public class DataSourceNotFoundException : BusinessException
{
    public DataSourceNotFoundException()
    {
    }

    public DataSourceNotFoundException(string message) : base(message)
    {
    }

    public DataSourceNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
