/*
 * Subscriber side: handles one IMessage asynchronously, with an optional cancellation token.
 */
namespace ZaldeTec.Core.Interfaces.Common;
public interface ISubscriber
{
    Task HandleAsync(IMessage message, CancellationToken cToken = default);
}
