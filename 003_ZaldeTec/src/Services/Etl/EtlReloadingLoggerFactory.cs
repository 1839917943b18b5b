/*
 * Builds each ETL reloading logger on its own dependency-injection scope and database context,
 * initializes it against that context, then hands both to the logger.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Services.Etl;

public sealed class EtlReloadingLoggerFactory(IServiceProvider serviceProvider) : IEtlReloadingLoggerFactory
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;

    public async Task<IEtlReloadingLogger> CreateLoggerAsync(
        EtlLoggerCreationArgs creationArgs,
        CancellationToken cancellationToken = default)
    {
        // A new scope per call gives each logger its own context instance.
        var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var result = await EtlLogger.InitializeAsync(dbContext, creationArgs, cancellationToken);
        // Not disposed here, so they outlive this method.
        result.AttachDisposables(dbContext, scope);
        return result;
    }
}
