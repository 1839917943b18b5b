/*
 * Hands out a connection and a monitoring API from Hangfire's global JobStorage.Current. It reads
 * that property on every call, so callers get whichever storage is configured at that moment.
 */
using Hangfire;
using Hangfire.Storage;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

namespace ZaldeTec.Services.BackgroundProcesses.Keepers;

public class BackgrounJobStorageKeeper : IBackgrounJobStorageKeeper
{
    public IStorageConnection GetConnection()
    {
        return JobStorage.Current.GetConnection();
    }

    public IMonitoringApi GetMonitoringApi()
    {
        return JobStorage.Current.GetMonitoringApi();
    }
}
