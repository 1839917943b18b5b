/*
 * Immutable SMTP configuration read by the mail service: the server endpoint, the default sender,
 * the credentials, and the flags that choose SSL, STARTTLS or accepting any certificate. All three
 * flags default to false, which means an unencrypted connection.
 */
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Mails.Settings;

public sealed record MailSettings : IMailSettings
{
    public required String Server { get; init; }
    public required Int32 Port { get; init; }
    public required ICorrespondent From { get; init; }
    public required String Login { get; init; }
    public required String Password { get; init; }
    public Boolean UseSsl { get; init; } = false;
    public Boolean UseTls { get; init; } = false;
    public Boolean DisableCertificateValidation { get; init; } = false;
}
