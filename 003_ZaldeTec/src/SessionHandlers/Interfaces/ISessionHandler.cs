/*
 * Declares handling of entry data nested in the audit websocket controller, and closing of the
 * current user entry.
 */
using ZaldeTec.Core.Operations;
using static ZaldeTec.WebSocketControllers.AuditWebSocketController;
using System.Threading.Tasks;
using ZaldeTec.WebSocketControllers;

namespace ZaldeTec.SessionHandlers.Interfaces;

public interface ISessionHandler
{
    Task<IOperationResult> HandleSessionDataAsync(EntryData data);

    Task CloseUserEntryAsync();
}
