/*
 * Builds an ETL reload logger from creation arguments; the logger is IDisposable.
 */
namespace ZaldeTec.Services.Etl;

public interface IEtlReloadingLoggerFactory
{
    IEtlReloadingLogger CreateLogger(EtlLoggerCreationArgs creationArgs);
}
