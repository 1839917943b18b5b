/*
 * Provides only the Hangfire monitoring API, without access to a storage connection.
 */
using Hangfire.Storage;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

public interface IBackgrounJobStorageMonitoringApiKeeper
{
    IMonitoringApi GetMonitoringApi();
}
