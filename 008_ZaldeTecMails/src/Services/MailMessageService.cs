/*
 * Sends one mail message over SMTP with MailKit and returns the outcome as an operation result
 * instead of throwing. SendMailAsync loads the settings into a field, connects and authenticates,
 * then builds the message through CreateMimeMessage and sends it. CreateMimeMessage reads its
 * fallback sender from that field, so it only works after SendMailAsync has loaded the settings.
 */
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;

using MimeKit;

using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Mails.Services;

public sealed class MailMessageService(ISettingsService settingsService,
                                       ILogger<MailMessageService> logger) : IMessageService<String, IMailMessageRequest<MemoryStream>>
{
    private readonly ISettingsService _settingsService = settingsService;
    /// <summary>
    /// Overwritten on each SendMailAsync call and shared by all calls on this instance.
    /// </summary>
    private IMailSettings? _mailSettings;
    private readonly ILogger<MailMessageService> _logger = logger;

    private MimeMessage CreateMimeMessage(IMailMessageRequest<MemoryStream> request)
    {
        MimeMessage message = new();

        // An empty sender list falls back to the settings' From correspondent; a null list does
        // not match this pattern and goes to the else branch.
        if (request.Senders is { Count: 0 })
        {
            message.From.Add(new MailboxAddress(System.Text.Encoding.UTF8, _mailSettings!.From.Name, _mailSettings.From.Address));
        }
        else
        {
            message.From.AddRange(request.Senders.Select(x => new MailboxAddress(System.Text.Encoding.UTF8, x.Name, x.Address)));
        }

        // Only an empty list is rejected here; the ArgumentException reaches the generic catch in
        // SendMailAsync, which logs it and returns an error.
        if (request.Recipients is { Count: 0 })
        {
            throw new ArgumentException(nameof(request.Recipients));
        }

        IEnumerable<MailboxAddress> recipients = request.Recipients.Select(x => new MailboxAddress(System.Text.Encoding.UTF8, x.Name, x.Address));

        // Private sending puts all recipients in Bcc, so no recipient sees the others.
        if (request.SendPrivately)
        {
            message.Bcc.AddRange(recipients);
        }
        else
        {
            message.To.AddRange(recipients);
        }

        if (request.CopyRecipients is { Count: > 0 })
        {
            message.Cc.AddRange(request.CopyRecipients.Select(x => new MailboxAddress(x.Name, x.Address)));
        }

        message.Subject = request.Subject;

        Multipart multipart = new("mixed");

        if (!String.IsNullOrEmpty(request.Message))
        {
            // HTML is chosen only for the concrete MailMessageRequest with IsMessageBodyHtml set;
            // other request types get plain text. A null or empty body adds no text part.
            multipart.Add(new TextPart(request is Requests.MailMessageRequest { IsMessageBodyHtml: true } ? MimeKit.Text.TextFormat.Html : MimeKit.Text.TextFormat.Plain)
            {
                Text = request.Message,
            });
        }

        if (request.Attachments is { Count: > 0 })
        {
            foreach (IAttachment<MemoryStream> attachment in request.Attachments)
            {
                // Each attachment becomes its own part, with attachment disposition, base64
                // encoding and its name as file name.
                multipart.Add(new MimePart(attachment.ContentType)
                {
                    Content = new MimeContent(attachment.File, ContentEncoding.Default),

                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attachment.Name,
                });
            }
        }

        message.Body = multipart;

        return message;
    }

    public async Task<IOperationResult<String>> SendMailAsync(IMailMessageRequest<MemoryStream> request, CancellationToken cToken = default)
    {
        try
        {
            _mailSettings = _settingsService.GetMailSettings();

            if (_mailSettings == null)
            {
                return OperationResult.Error<String>(
                    new Exception("Settings for smtp are missing or inactive in the system, sending mail messages is not possible"));
            }

            using SmtpClient smtpClient = new();

            if (_mailSettings.DisableCertificateValidation)
            {
#pragma warning disable CA5359 // Do Not Disable Certificate Validation
                smtpClient.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((_, _, _, _) => { return true; });
#pragma warning restore CA5359 // Do Not Disable Certificate Validation
            }

            // UseTls is checked first, so with both flags set STARTTLS wins; with neither, the
            // connection is unencrypted.
            MailKit.Security.SecureSocketOptions secureSocketOptions = _mailSettings switch
            {
                { UseTls: true } => MailKit.Security.SecureSocketOptions.StartTls,
                { UseSsl: true } => MailKit.Security.SecureSocketOptions.SslOnConnect,
                _ => MailKit.Security.SecureSocketOptions.None,
            };

            await smtpClient.ConnectAsync(
                _mailSettings.Server,
                _mailSettings.Port,
                secureSocketOptions,
                cancellationToken: cToken)
                            .ConfigureAwait(false);

            // Authentication happens only when both login and password are non-null.
            if (_mailSettings.Login != null
             && _mailSettings.Password != null)
            {
                await smtpClient
                    .AuthenticateAsync(_mailSettings.Login,
                                       _mailSettings.Password,
                                       cToken)
                    .ConfigureAwait(false);
            }

            // SendAsync below gets no token, so this is the last point where cancellation stops
            // the send.
            cToken.ThrowIfCancellationRequested();

            return OperationResult.Success<String>(await smtpClient.SendAsync(CreateMimeMessage(request)).ConfigureAwait(false));
        }
        catch (OperationCanceledException oc)
        {
            // Cancellation gives Aborted with an empty value and is not logged.
            return new OperationResult<String>(StatusOperation.Aborted, oc, String.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurs during the process of sending a message.");
            return OperationResult.Error<String>(ex);
        }
    }
}
