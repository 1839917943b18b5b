namespace ZaldeTec.Clickhouse.Interfaces;

/// <summary>
/// Implemented by the connections <see cref="Factories.IClickhouseConnectionFactory"/> returns.
/// </summary>
public interface IClickhouseAdditionalInfos
{
    /// <summary>
    /// The connection string as the caller gave it to the factory.
    /// </summary>
    string RawConnectionString { get; }
}
