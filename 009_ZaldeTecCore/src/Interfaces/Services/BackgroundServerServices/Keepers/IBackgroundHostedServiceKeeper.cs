/*
 * Returns an IHostedService instance that is held for background hosting.
 */
using Microsoft.Extensions.Hosting;

namespace ZaldeTec.Core.Interfaces.Services.BackgroundServerServices.Keepers;

public interface IBackgroundHostedServiceKeeper
{
    IHostedService GetBackgroundHostedService();
}
