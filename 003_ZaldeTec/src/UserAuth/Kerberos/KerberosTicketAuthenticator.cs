/*
 * Checks a Kerberos ticket string against a keytab file whose path comes from injected settings,
 * and returns the claims identity the check yields. The settings are read once in the constructor,
 * but the keytab file is read from disk again on every call.
 */
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.UserAuth.Kerberos.Interfaces;

namespace ZaldeTec.UserAuth.Kerberos;

public sealed class KerberosTicketAuthenticator : IKerberosTicketAuthenticator
{
    private readonly KerberosSettings _kerberosSettings;

    public KerberosTicketAuthenticator(IOptions<KerberosSettings> kerberosSettings)
    {
        _kerberosSettings = kerberosSettings.Value;
    }

    public async Task<ClaimsIdentity?> AuthenticeAsync(string ticket, CancellationToken cancellationToken)
    {
        string? keyTabPath = _kerberosSettings.KeyTabPath;
        // A missing keytab path or an empty ticket gives null instead of an exception.
        if (string.IsNullOrEmpty(keyTabPath) || string.IsNullOrEmpty(ticket))
            return null;
        var authenticator =
            new KerberosAuthenticator(new KeyTable(await File.ReadAllBytesAsync(keyTabPath, cancellationToken)), null);
        return await authenticator.Authenticate(ticket);
    }
}
