namespace ZaldeTec.DataHandlers;

/// <summary>
/// Marks the Oracle handlers (the direct one and its ODBC variant); DataHandlerHelper.GetOracleVersionAsync
/// takes one and queries the server version through it.
/// </summary>
public interface IOracleHandler
{
}
