using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZaldeTec.NLog;
using System;
using System.Linq;

namespace ZaldeTec.Infrastructure.Extensions.StartupExtensions;

public static class IHostBuilderExtensions
{
    /// <summary>
    /// Adds support for using <see cref="HttpCancellableLoggerFactory"/> logger factory to the <see cref="IHostBuilder"/>.
    /// </summary>
    /// <param name="builder">The builder to augment.</param>
    /// <returns>The updated builder.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the builder already has ILogger registered.</exception>
    public static IHostBuilder UseHttpCancellableLogger(this IHostBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.ConfigureServices(services =>
        {
            // Only an exact ILogger registration is caught, so ILogger<T> registrations do not
            // trigger this. Only registrations made before this callback runs are visible here.
            if (services.FirstOrDefault(x => x.ServiceType == typeof(ILogger)) is not null)
            {
                throw new InvalidOperationException(
@"Unable to register an ILogger implementation directly with DI. To override the logger's behavior, use a decorator for the ILoggerFactory using Scrutor.");
            }

            // Wraps the ILoggerFactory already registered, so the host's factory must be
            // registered before this callback runs.
            services.Decorate<ILoggerFactory, HttpCancellableLoggerFactory>();
        });

        return builder;
    }
}
