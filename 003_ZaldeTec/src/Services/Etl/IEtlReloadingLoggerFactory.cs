/*
 * Asynchronously builds an ETL reloading logger from creation arguments, and the returned logger
 * is disposable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public interface IEtlReloadingLoggerFactory {
    Task<IEtlReloadingLogger> CreateLoggerAsync(EtlLoggerCreationArgs creationArgs, CancellationToken cancellationToken = default);
}
