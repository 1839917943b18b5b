/*
 * Publisher side of a publish/subscribe pair: it exposes its ISubscriber list, adds and removes
 * subscribers, and notifies them asynchronously with an IMessage.
 */
namespace ZaldeTec.Core.Interfaces.Common;
public interface IPublisher
{
    IEnumerable<ISubscriber> Subscribers { get; }
    void AddSubscriber(ISubscriber subscriber);
    void RemoveSubscriber(ISubscriber subscriber);
    Task NotifySubscribersAsync(IMessage message, CancellationToken cToken = default);
}
