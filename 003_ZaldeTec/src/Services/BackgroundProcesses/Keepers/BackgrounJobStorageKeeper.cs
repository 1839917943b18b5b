/*
 * Wraps Hangfire's globally configured JobStorage.Current behind an interface, handing out its
 * storage connection and monitoring API so callers avoid the static directly.
 */
using Hangfire;

using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

using Hangfire.Storage;

namespace ZaldeTec.Services.BackgroundProcesses.Keepers
{
    public class BackgrounJobStorageKeeper : IBackgrounJobStorageKeeper
    {
        public IStorageConnection GetConnection() =>
            JobStorage.Current.GetConnection();

        public IMonitoringApi GetMonitoringApi() =>
            JobStorage.Current.GetMonitoringApi();
    }
}
