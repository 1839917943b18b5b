/*
 * Full mail request: message text, senders, recipients, attachments of type T and a subject.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IMailMessageRequest<T> : IMessageRequest, IMailSenders, IMailRecipients, IAttachmentsMessage<T>
    {
        string Subject { get; }

    }
}
