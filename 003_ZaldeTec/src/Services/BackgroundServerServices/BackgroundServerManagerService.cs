/*
 * Starts or stops the Hangfire job server hosted in the current process and reports the outcome as
 * an operation result instead of throwing. The instance is identified by machine name and process
 * id. Before acting, the job storage's monitoring API is asked how many registered servers carry
 * that prefix, and the action is refused unless the count fits it: Start only with none, Stop only
 * with exactly one. The hosted service itself comes from the hosted-service keeper, and any
 * exception raised in the try block, including a refused check, is wrapped together with the
 * instance identifier.
 */
using Hangfire;
using Hangfire.States;
using Hangfire.Storage;

using Microsoft.Extensions.Hosting;

using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices;
using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices.Keepers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.BackgroundServers;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.BackgroundServerServices;

public class BackgroundServerManagerService : IBackgroundServerManagerService
{
    private readonly IBackgroundHostedServiceKeeper _backgroundHostedServiceKeeper;
    private readonly IBackgrounJobStorageKeeper _backgroundJobStorageConnectionKeeper;

    public BackgroundServerManagerService(IBackgroundHostedServiceKeeper backgroundHostedServiceKeeper,
        IBackgrounJobStorageKeeper backgroundJobStorageConnectionKeeper)
    {
        _backgroundHostedServiceKeeper = backgroundHostedServiceKeeper;
        _backgroundJobStorageConnectionKeeper = backgroundJobStorageConnectionKeeper;
    }

    public async Task<IOperationResult<string>> SendActionToServerAsync(ActionToServer actionToServer,
        CancellationToken cToken)
    {
        // Assigned before the try so the catch block can attach it to the error; if building it
        // fails, the error carries the empty string.
        var serverInstanceIdentifier = string.Empty;
        try
        {
            // For example, machine WEB01 running as process 4312 gives "WEB01:4312", which is then
            // matched as a prefix against registered server names.
            serverInstanceIdentifier = $"{Environment.MachineName}:{Environment.ProcessId}";
            CheckAllowedSendActionToServer(serverInstanceIdentifier, actionToServer);
            var backgroundHostedService = _backgroundHostedServiceKeeper.GetBackgroundHostedService();
            switch (actionToServer)
            {
                case ActionToServer.Start:
                    await backgroundHostedService.StartAsync(cToken);
                    break;
                case ActionToServer.Stop:
                    await backgroundHostedService.StopAsync(cToken);
                    break;
                default:
                    throw new UnsupportedActionToServerException(BackgroundServerErrors.UnsupportedActionToServer);
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Error<string>(new ActionToInstanceBackgroundServerFailedException(
                BackgroundServerErrors.ActionToInstanceBackgroundServerFailedException, ex, serverInstanceIdentifier));
        }
        return OperationResult.Success<string>(serverInstanceIdentifier);
    }

    private void CheckAllowedSendActionToServer(string instancePrefix, ActionToServer actionToServer)
    {
        var countRunningOfServersInInstance = CountOfRunningServersInInstance(instancePrefix);
        // The allowed combinations are count 0 with Start and count 1 with Stop. Stop with 0
        // throws not-contains, while Start with 1 or more and Stop with 2 or more throw too-many,
        // with the count attached.
        switch (countRunningOfServersInInstance)
        {
            // not running server
            case 0 when actionToServer is ActionToServer.Stop:
                throw new NotContainsBackgroundServerException(
                    "The background server is not running on the instance.");
            // running server
            case >= 1 when actionToServer is ActionToServer.Start:
            // more than 1 running server
            case > 1 when actionToServer is ActionToServer.Stop:
                throw new ContainsTooMuchBackgroundServersException(
                    "There are too many background servers running on the instance.", countRunningOfServersInInstance);
        }
        // Reached only when no count case threw; it rejects any enum value other than Start and
        // Stop.
        if (actionToServer is not (ActionToServer.Start or ActionToServer.Stop))
        {
            throw new UnsupportedActionToServerException(
                "This action cannot be applied to the server due to the lack of its support.");
        }
    }

    private int CountOfRunningServersInInstance(string instancePrefix)
    {
        // Counts every server registered in the Hangfire storage whose name begins with the
        // instance prefix, ignoring case.
        return _backgroundJobStorageConnectionKeeper.GetMonitoringApi().Servers()
            .Where(x => x.Name.StartsWith(instancePrefix, StringComparison.OrdinalIgnoreCase))
            .Count();
    }
}
