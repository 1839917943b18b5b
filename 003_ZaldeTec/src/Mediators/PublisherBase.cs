/*
 * Keeps a list of subscribers and delivers a message to each one in turn. Every handler is awaited
 * before the next one starts, so an exception from one handler stops delivery to the subscribers
 * after it.
 */
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators;

public class PublisherBase : IPublisher
{
    private readonly List<ISubscriber> _subscribers;

    public PublisherBase()
    {
        _subscribers = new List<ISubscriber>();
    }

    public IEnumerable<ISubscriber> Subscribers => _subscribers;
    
    public void AddSubscriber(ISubscriber subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber);

        // Adding a subscriber that is already in the list does nothing, so one notification
        // reaches each subscriber at most once.
        if (_subscribers.Contains(subscriber)) return;

        _subscribers.Add(subscriber);
    }

    public void RemoveSubscriber(ISubscriber subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber);

        _subscribers.Remove(subscriber);
    }

    public async Task NotifySubscribersAsync(IMessage message, CancellationToken cToken = default)
    {
        foreach (var subscriber in _subscribers)
        {
            await subscriber.HandleAsync(message, cToken);
        }
    }
}
