/*
 * Everything the mail service needs to build one message: the subject, the body text, the address
 * lists and in-memory attachments, plus flags for hidden recipients and an HTML body.
 */
using ZaldeTec.Core.Interfaces.Messages;

namespace ZaldeTec.Mails.Requests;

public sealed record MailMessageRequest(String Subject, String Message,
                                        ICollection<ICorrespondent> Senders,
                                        ICollection<ICorrespondent> Recipients,
                                        ICollection<ICorrespondent> CopyRecipients,
                                        ICollection<IAttachment<MemoryStream>> Attachments,
                                        Boolean SendPrivately = false,
                                        Boolean IsMessageBodyHtml = false) : IMailMessageRequest<MemoryStream>;
