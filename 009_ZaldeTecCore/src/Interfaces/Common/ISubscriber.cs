namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents a subscriber that can handle messages.
/// </summary>
public interface ISubscriber
{
    /// <summary>
    /// Handles the specified message asynchronously.
    /// </summary>
    /// <param name="message">The message to handle.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    Task HandleAsync(IMessage message, CancellationToken cToken = default(CancellationToken));
}
