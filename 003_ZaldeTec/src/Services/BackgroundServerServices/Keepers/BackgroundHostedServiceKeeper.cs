/*
 * Picks the single Hangfire job server hosted service out of all registered hosted services,
 * throwing when there is none or more than one.
 */
using Hangfire;

using Microsoft.Extensions.Hosting;

using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices.Keepers;
using ZaldeTec.Exceptions.BackgroundServers;

using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Services.BackgroundServerServices.Keepers;

public class BackgroundHostedServiceKeeper : IBackgroundHostedServiceKeeper
{
    private readonly IEnumerable<IHostedService> _hostedServices;

    public BackgroundHostedServiceKeeper(IEnumerable<IHostedService> hostedServices)
    {
        _hostedServices = hostedServices;
    }

    public IHostedService GetBackgroundHostedService()
    {
        if (_hostedServices is null)
        {
            throw new NotContainsBackgroundHostException("Background server host not found.");
        }
        var backgroundHostedServices = _hostedServices.OfType<BackgroundJobServerHostedService>();
        // Skip(1).Any() detects a second match without enumerating further. With exactly one
        // match, FirstOrDefault returns it, and with none, the null-coalescing throw reports a
        // missing host.
        var backgroundJobServerHostedService = backgroundHostedServices.Skip(1).Any() ?
            throw new ContainsTooMuchBackgroundHostsException("Background server hosts limit exceeded.") :
            backgroundHostedServices.FirstOrDefault() ??
                throw new NotContainsBackgroundHostException("Background server host not found.");
        return backgroundJobServerHostedService;
    }
}
