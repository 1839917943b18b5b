namespace ZaldeTec.DataHandlers;

/// <summary>
/// Turns a driver exception into the business exception shown to the user.
/// </summary>
public interface IBusinessExceptionHandler
{
    /// <summary>
    /// isDwh: the query went to the data warehouse, so missing objects mean the data set is not loaded.
    /// </summary>
    Exception GetBusinessException(Exception ex, bool isDwh);
}
