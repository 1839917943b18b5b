using ZaldeTec.Core.Interfaces.Messages;

namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// UseSsl and UseTls are separate flags, and certificate checks can be switched off independently.
/// </summary>
public interface IMailSettings
{
    string Server { get; }
    int Port { get; }
    ICorrespondent From { get; }
    string Login { get; }
    string Password { get; }
    bool UseSsl { get; }
    bool UseTls { get; }
        
    /// <summary>
    /// Признак выключающий проверку валидности сертификата. Не рекомендуется! 
    /// </summary>
    bool DisableCertificateValidation { get; }
}
