/*
 * Direct and copy recipient collections, plus a SendPrivately flag for the recipient list.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IMailRecipients
    {
        ICollection<ICorrespondent> Recipients { get; }
        ICollection<ICorrespondent> CopyRecipients { get; }
        bool SendPrivately { get; }
    }
}
