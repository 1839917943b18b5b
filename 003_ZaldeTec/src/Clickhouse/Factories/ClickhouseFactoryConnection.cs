using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse.Interfaces;

namespace ZaldeTec.Clickhouse.Factories;

/// <summary>
/// The connection <see cref="ClickhouseConnectionFactory"/> returns: a ClickHouse connection that
/// keeps the caller's connection string and, when it was given one, disposes its own HttpClient.
/// </summary>
public sealed class ClickhouseFactoryConnection : ClickHouseConnection, IClickhouseAdditionalInfos
{
    private readonly HttpClient? _ownHttpClient;

    public ClickhouseFactoryConnection(string connectionString)
        : base(connectionString)
    {
        RawConnectionString = connectionString;
    }

    public ClickhouseFactoryConnection(string connectionString, HttpClient httpClient)
        : base(connectionString, httpClient)
    {
        RawConnectionString = connectionString;
        _ownHttpClient = httpClient;
    }

    public string RawConnectionString { get; }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
            _ownHttpClient?.Dispose();
    }
}
