/*
 * Message exposing attachments whose file payload has type T.
 */
namespace ZaldeTec.Core.Interfaces.Messages;

public interface IAttachmentsMessage<T>
{
    ICollection<IAttachment<T>> Attachments { get; }
}
