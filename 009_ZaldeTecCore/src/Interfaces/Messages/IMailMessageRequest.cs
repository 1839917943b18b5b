/*
 * Full mail request that combines text, senders, recipients and attachments of type T.
 */
namespace ZaldeTec.Core.Interfaces.Messages;

public interface IMailMessageRequest<T> : IMessageRequest, IMailSenders, IMailRecipients, IAttachmentsMessage<T>
{
    /// <summary>
    /// Тема письма
    /// </summary>
    string Subject { get; }
}
