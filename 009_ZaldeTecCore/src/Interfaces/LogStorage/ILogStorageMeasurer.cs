/*
 * Reports the current log storage size asynchronously, as a long.
 */
namespace ZaldeTec.Core.Interfaces.LogStorage;

public interface ILogStorageMeasurer
{
    Task<long> GetCurrentLogStorageSizeAsync();
}
