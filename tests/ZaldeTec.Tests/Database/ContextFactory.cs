using Microsoft.Extensions.Options;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Tests.Database;

/// <summary>
/// Creates ZaldeTecDatabaseContext the way the program does (the public constructor), on Npgsql.
/// Building the model opens no connection; only creating a database needs the local server.
/// </summary>
internal static class ContextFactory
{
    public static ZaldeTecDatabaseContext Create(ICacheProvider? cacheProvider = null, string database = "zaldetec_tests")
    {
        var settings = new DatabaseSettings
        {
            ConnectionStrings = new ConnectionStringsSection
            {
                PostgreSqlConnection = $"Host=localhost;Port=5432;Database={database};Username=zaldetec;Password=zaldetec"
            },
            ConnectionStringsEncrypted = false,
        };
        var (requestId, _) = RecordingProxy.Create<IRequestId>(
            (method, _) => method.Name == "get_Value" ? "test-request" : null);
        cacheProvider ??= RecordingProxy.Create<ICacheProvider>(
            (method, _) => method.Name == nameof(ICacheProvider.GetCache) ? RecordingProxy.Create<ICacheService>().Fake : null).Fake;
        var (traceLogger, _) = RecordingProxy.Create<ITraceEventsLogger<TraceEventsLog>>();

        return new ZaldeTecDatabaseContext(requestId, Options.Create(settings), cacheProvider, traceLogger);
    }
}
