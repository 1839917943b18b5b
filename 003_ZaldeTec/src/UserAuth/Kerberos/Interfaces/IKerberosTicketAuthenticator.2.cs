/*
 * Authenticates a Kerberos ticket string and returns a ClaimsIdentity built from it.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth.Kerberos.Interfaces;

public interface IKerberosTicketAuthenticator
{
    Task<ClaimsIdentity> AuthenticeAsync(string ticket, CancellationToken cancellationToken = default);
}
