/*
 * Runs a ClickHouse version check once at host startup by resolving IClickhouseVersionChecker from
 * a fresh async scope and awaiting its check. Stopping does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZaldeTec.Clickhouse.Interfaces;

namespace ZaldeTec.Services;

public class ClickhouseVersionCheckHostedService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;

    public ClickhouseVersionCheckHostedService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The scope lets the checker be resolved even if it is registered as scoped, and disposes
        // it once the check ends.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var versionChecker = scope.ServiceProvider.GetRequiredService<IClickhouseVersionChecker>();

        await versionChecker.CheckAndLogVersionAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
