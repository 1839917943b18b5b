/*
 * Reports the current log storage size as a long.
 */
namespace ZaldeTec.Core.Interfaces.LogStorage;

public interface ILogStorageMeasurer
{
    long GetCurentLogStorageSize();
}
