/*
 * Mail server connection settings: host and port, From correspondent, login and password, SSL and
 * TLS flags, and a switch that turns off certificate validation.
 */
using ZaldeTec.Core.Interfaces.Messages;

namespace ZaldeTec.Core.Interfaces.Models
{
    public interface IMailSettings
    {
        string Server { get; }
        int Port { get; }
        ICorrespondent From { get; }
        string Login { get; }
        string Password { get; }
        bool UseSsl { get; }
        bool UseTls { get; }
        bool DisableCertificateValidation { get; }
    }
}
