/*
 * Declares asynchronous authentication of a ticket string that yields a ClaimsIdentity.
 */
using ZaldeTec.Core.Operations;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth.Kerberos.Interfaces;

public interface IKerberosTicketAuthenticator
{
    Task<ClaimsIdentity> AuthenticeAsync(string ticket,CancellationToken cancellationToken = default);
}
