/*
 * Collection of senders for a mail message.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IMailSenders
    {
        ICollection<ICorrespondent> Senders { get; }
    }
}
