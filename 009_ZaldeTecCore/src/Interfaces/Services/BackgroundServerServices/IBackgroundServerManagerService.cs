/*
 * Sends one ActionToServer value to a background server and returns a string operation result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services.BackgroundServerServices;

public interface IBackgroundServerManagerService
{
    Task<IOperationResult<string>> SendActionToServerAsync(ActionToServer actionToServer, CancellationToken cToken);
}
