namespace ZaldeTec.Clickhouse.Interfaces;

public interface IClickhouseVersionChecker
{
    /// <summary>
    /// Logs the version of the ClickHouse warehouse. Does nothing but log when the warehouse is not
    /// ClickHouse or cannot be reached; never throws.
    /// </summary>
    Task CheckAndLogVersionAsync(CancellationToken cToken = default);
}
