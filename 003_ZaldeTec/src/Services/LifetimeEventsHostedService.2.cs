/*
 * Logs one information entry when the host starts this background service and one when it stops
 * it, and does no other work.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Services;

public sealed class LifetimeEventsHostedService : BackgroundService
{
	private readonly ILogger<LifetimeEventsHostedService> _logger;

	public LifetimeEventsHostedService(ILogger<LifetimeEventsHostedService> logger)
	{
		_logger = logger;
	}

	protected override Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_logger.LogInformation("ZALDETEC STARTED");
		return Task.CompletedTask;
	}

	public override Task StopAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("ZALDETEC STOPPED");
		// The base StopAsync signals the stopping token and waits for the execute task, which here
		// has already finished.
		return base.StopAsync(cancellationToken);
	}
}
