/*
 * Sends mail through MailMessageService to a fake local SMTP server and checks what actually
 * arrives. SmtpSink's constructor starts a background task that serves exactly one connection,
 * recording the AUTH login, the RCPT addresses and the DATA text. A test awaits Session before
 * asserting so that recording is finished. MailSettingsOnly is a DispatchProxy standing in for
 * ISettingsService that answers only GetMailSettings, which is how the service is pointed at the
 * sink's port. The received DATA is parsed back with MimeKit to check headers, body and
 * attachment.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using Xunit;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Requests;
using ZaldeTec.Mails.Services;
using ZaldeTec.Mails.Settings;

namespace ZaldeTec.Tests.Mails;

/// <summary>
/// A one-connection SMTP server on 127.0.0.1 and an ephemeral port. It offers AUTH PLAIN, accepts
/// everything and records the login, the envelope recipients and the DATA.
/// </summary>
internal sealed class SmtpSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Port { get; }
    public string Login { get; private set; }
    public List<string> Recipients { get; } = [];
    public string Data { get; private set; }
    public Task Session { get; }

    public SmtpSink()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Serving starts in the constructor, so the listener is already accepting before the
        // service connects. The task ends on QUIT or when the client closes the connection.
        Session = ServeOneAsync();
    }

    private async Task ServeOneAsync()
    {
        using TcpClient client = await _listener.AcceptTcpClientAsync();
        using NetworkStream stream = client.GetStream();
        using StreamReader reader = new(stream, Encoding.ASCII);
        using StreamWriter writer = new(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };

        // SMTP clients wait for a 220 greeting before sending EHLO.
        await writer.WriteLineAsync("220 sink ESMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            // The verb is the first space-separated token, upper-cased so that lower-case commands
            // match too.
            string verb = line.Split(' ')[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                    // "250-" marks a continuation line and "250 " the last line. Advertising AUTH
                    // PLAIN is what leads the client to log in with that mechanism.
                    await writer.WriteLineAsync("250-sink");
                    await writer.WriteLineAsync("250 AUTH PLAIN");
                    break;
                case "AUTH":
                    // AUTH PLAIN base64("\0login\0password")
                    Login = Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2])).Split('\0')[1];
                    await writer.WriteLineAsync("235 2.7.0 Authentication successful");
                    break;
                case "RCPT":
                    Recipients.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
                    await writer.WriteLineAsync("250 2.1.5 Ok");
                    break;
                case "DATA":
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    StringBuilder data = new();
                    // Reads up to the lone "." terminator, removes the extra dot SMTP adds to
                    // lines starting with a dot, and restores CRLF line endings so MimeKit can
                    // parse the text.
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                    {
                        data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    }
                    Data = data.ToString();
                    // The "queued as 4711" text is what the service is expected to return as its
                    // result.
                    await writer.WriteLineAsync("250 2.0.0 Ok: queued as 4711");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 2.0.0 Bye");
                    return;
                default:
                    // MAIL FROM and any other command simply get a 250 so the dialogue keeps
                    // going.
                    await writer.WriteLineAsync("250 Ok");
                    break;
            }
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// ISettingsService that answers GetMailSettings only.
/// </summary>
public class MailSettingsOnly : DispatchProxy
{
    public MailSettings Settings { get; set; }

    /// <summary>
    /// Any member other than GetMailSettings throws NotSupportedException naming the method, so an
    /// unexpected call fails the test visibly instead of returning null.
    /// </summary>
    protected override object Invoke(MethodInfo targetMethod, object[] args) =>
        targetMethod.Name == nameof(ISettingsService.GetMailSettings)
            ? Settings
            : throw new NotSupportedException(targetMethod.Name);
}

public sealed class MailMessageServiceTests
{
    private static MailMessageService Service(int port)
    {
        // The object from DispatchProxy.Create is both ISettingsService and MailSettingsOnly. The
        // cast goes through object because the two types are not related statically.
        ISettingsService settings = DispatchProxy.Create<ISettingsService, MailSettingsOnly>();
        ((MailSettingsOnly)(object)settings).Settings = new MailSettings
        {
            Server = "127.0.0.1",
            Port = port,
            From = new MailCorrespondent("ZaldeTec", "noreply@zaldetec.test"),
            Login = "mailer",
            Password = "secret",
        };
        return new MailMessageService(settings, NullLogger<MailMessageService>.Instance);
    }

    /// <summary>
    /// Every request carries the same subject, body, Cc "Boss" and one CSV attachment. Only the
    /// recipients and the private-sending flag vary between tests.
    /// </summary>
    private static MailMessageRequest Request(bool sendPrivately, params ICorrespondent[] recipients) =>
        new("Monthly report", "The report is attached.", [], recipients,
            [new MailCorrespondent("Boss", "boss@zaldetec.test")],
            [new MemoryStreamAttachment("report.csv", "text/csv", new MemoryStream("a;b\n1;2\n"u8.ToArray()))],
            sendPrivately);

    [Fact]
    public async Task Sends_the_message_built_from_the_request()
    {
        using SmtpSink sink = new();

        IOperationResult<string> result = await Service(sink.Port).SendMailAsync(
            Request(false, new MailCorrespondent("Anna", "anna@zaldetec.test"), new MailCorrespondent("Boris", "boris@zaldetec.test")));
        // Awaiting Session ensures the sink has processed DATA and QUIT before its recordings are
        // read.
        await sink.Session;

        Assert.Equal(StatusOperation.Success, result.Status);
        Assert.Contains("queued as 4711", result.Result);
        Assert.Equal("mailer", sink.Login);
        // The envelope lists the To recipients first, then the Cc, so boss comes last.
        Assert.Equal(["anna@zaldetec.test", "boris@zaldetec.test", "boss@zaldetec.test"], sink.Recipients);

        MimeMessage sent = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(sink.Data)));
        Assert.Equal(["ZaldeTec <noreply@zaldetec.test>"], sent.From.Mailboxes.Select(m => $"{m.Name} <{m.Address}>"));
        Assert.Equal(["Anna <anna@zaldetec.test>", "Boris <boris@zaldetec.test>"], sent.To.Mailboxes.Select(m => $"{m.Name} <{m.Address}>"));
        Assert.Equal(["Boss <boss@zaldetec.test>"], sent.Cc.Mailboxes.Select(m => $"{m.Name} <{m.Address}>"));
        Assert.Equal("Monthly report", sent.Subject);
        Assert.Equal("The report is attached.", sent.TextBody);
        MimePart attachment = Assert.IsAssignableFrom<MimePart>(Assert.Single(sent.Attachments));
        Assert.Equal("report.csv", attachment.FileName);
        Assert.Equal("text/csv", attachment.ContentType.MimeType);
        using MemoryStream content = new();
        attachment.Content.DecodeTo(content);
        Assert.Equal("a;b\n1;2\n", Encoding.UTF8.GetString(content.ToArray()));
    }

    [Fact]
    public async Task Private_sending_keeps_the_recipients_out_of_the_headers()
    {
        using SmtpSink sink = new();

        IOperationResult<string> result = await Service(sink.Port).SendMailAsync(
            Request(true, new MailCorrespondent("Anna", "anna@zaldetec.test")));
        await sink.Session;

        Assert.Equal(StatusOperation.Success, result.Status);
        // Ordered because this test does not fix the envelope order. Anna is still an envelope
        // recipient, but she appears in neither To nor Bcc, nor anywhere in the DATA.
        Assert.Equal(["anna@zaldetec.test", "boss@zaldetec.test"], sink.Recipients.Order());
        MimeMessage sent = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(sink.Data)));
        Assert.Empty(sent.To);
        Assert.Empty(sent.Bcc);
        Assert.DoesNotContain("anna@", sink.Data);
    }

    [Fact]
    public async Task A_request_without_recipients_is_an_error()
    {
        using SmtpSink sink = new();

        // The service reports the missing recipients as an Exception status carrying
        // ArgumentException. The sink never receives DATA, so Data stays null. Session is not
        // awaited, since no client may ever connect.
        IOperationResult<string> result = await Service(sink.Port).SendMailAsync(Request(false));

        Assert.Equal(StatusOperation.Exception, result.Status);
        Assert.IsType<ArgumentException>(result.Exception);
        Assert.Null(sink.Data);
    }
}
