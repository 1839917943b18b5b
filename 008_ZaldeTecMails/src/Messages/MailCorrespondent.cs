/*
 * Name and address pair used for mail senders, recipients and copies.
 */
using ZaldeTec.Core.Interfaces.Messages;

namespace ZaldeTec.Mails.Messages;

public sealed record MailCorrespondent(String Name, String Address) : ICorrespondent;
