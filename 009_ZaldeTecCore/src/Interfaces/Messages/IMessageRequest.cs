namespace ZaldeTec.Core.Interfaces.Messages;

/// <summary>
/// Base of IMailMessageRequest and the constraint on requests to IMessageService.
/// </summary>
public interface IMessageRequest
{
    /// <summary>
    /// Текст сообщения
    /// </summary>
    string Message { get; }
}
