/*
 * Checks a Kerberos ticket with Kerberos.NET against the keytab file named by the KeyTabPath
 * setting and returns the resulting claims identity. The keytab is read from disk on every call.
 */
using System.IO;
using System.Threading.Tasks;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.UserAuth.Kerberos;

public sealed class KerberosAuthTicketValidator
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<KerberosAuthTicketValidator> _logger;

    public KerberosAuthTicketValidator(IConfiguration configuration, ILogger<KerberosAuthTicketValidator> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<System.Security.Claims.ClaimsIdentity> IsValid(string ticket)
    {
        var keyPath = _configuration["KeyTabPath"];
        // A missing setting or an empty ticket returns null instead of an identity, so callers
        // must handle null.
        if (string.IsNullOrEmpty(keyPath) || string.IsNullOrEmpty(ticket))
            return null;

        var ad = await File.ReadAllBytesAsync(keyPath);
        var authenticator = new KerberosAuthenticator(new KeyTable(ad));
        return await authenticator.Authenticate(ticket);
    }
}
