/*
 * Message carrying a collection of attachments of type T.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IAttachmentsMessage<T>
    {
        ICollection<IAttachment<T>> Attachments { get; }
    }
}
