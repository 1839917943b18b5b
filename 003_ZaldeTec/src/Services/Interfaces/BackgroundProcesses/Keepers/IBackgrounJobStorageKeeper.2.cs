/*
 * Hands out both a Hangfire storage connection and a Hangfire monitoring API from one place.
 */
using Hangfire.Storage;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

public interface IBackgrounJobStorageKeeper
{
    IStorageConnection GetConnection();
    
    IMonitoringApi GetMonitoringApi();
}
