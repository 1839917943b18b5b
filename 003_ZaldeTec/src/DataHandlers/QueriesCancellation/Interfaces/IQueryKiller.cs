namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

/// <summary>
/// Stops running queries on a database server by their query ids; disposing closes its connection.
/// </summary>
public interface IQueryKiller : IDisposable
{
    /// <summary>
    /// Returns what the server reports for the kill statement.
    /// </summary>
    int KillQueries(params Guid[] queries);
}
