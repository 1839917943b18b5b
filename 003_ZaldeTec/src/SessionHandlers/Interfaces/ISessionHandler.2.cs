/*
 * Declares a session handler that processes audit websocket entry data and closes the user entry.
 * It also declares a factory that creates handler instances.
 */
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.WebSocketControllers;

namespace ZaldeTec.SessionHandlers.Interfaces;

public interface ISessionHandler
{
    Task<IOperationResult> HandleSessionDataAsync(AuditWebSocketController.EntryData data);
    
    Task CloseUserEntryAsync();
}

public interface ISessionHandlerFactory
{
    ISessionHandler Create();
}
