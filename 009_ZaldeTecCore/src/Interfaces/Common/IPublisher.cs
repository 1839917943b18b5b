namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents a publisher interface for handling subscribers and notifying them with messages.
/// </summary>
public interface IPublisher
{
    /// <summary>
    /// Gets an enumerable collection of subscribers.
    /// </summary>
    IEnumerable<ISubscriber> Subscribers { get; }

    /// <summary>
    /// Adds a subscriber to the publisher.
    /// </summary>
    /// <param name="subscriber">The subscriber to be added.</param>
    void AddSubscriber(ISubscriber subscriber);

    /// <summary>
    /// Removes a subscriber from the publisher.
    /// </summary>
    /// <param name="subscriber">The subscriber to be removed.</param>
    void RemoveSubscriber(ISubscriber subscriber);

    /// <summary>
    /// Notifies all subscribers asynchronously with the specified message.
    /// </summary>
    /// <param name="message">The message to be sent to the subscribers.</param>
    /// <param name="cToken">Optional cancellation token.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    Task NotifySubscribersAsync(IMessage message, CancellationToken cToken = default);
}
