namespace ZaldeTec.Core.Interfaces.Messages;

/// <summary>
/// A collection, so several sender correspondents can be given.
/// </summary>
public interface IMailSenders
{
    /// <summary>
    /// Отправитель письма
    /// </summary>
    ICollection<ICorrespondent> Senders { get; }
}
