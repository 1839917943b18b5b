/*
 * Logs a message when the host starts the service and another when it stops it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services;

public sealed class LifetimeEventsHostedService : BackgroundService
{
    private readonly ILogger<LifetimeEventsHostedService> _logger;

    public LifetimeEventsHostedService(ILogger<LifetimeEventsHostedService> logger)
    {
        this._logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        this._logger.LogInformation("ZALDETEC STARTED");

        // No background work is done, so the task is already complete.
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        this._logger.LogInformation("ZALDETEC STOPPED");

        // The base call still signals the stopping token and awaits the task from ExecuteAsync.
        return base.StopAsync(cancellationToken);
    }
}
