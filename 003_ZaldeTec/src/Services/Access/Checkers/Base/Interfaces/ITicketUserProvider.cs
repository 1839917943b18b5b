/*
 * Tries to get a user ticket, either with no arguments or from a given, possibly null,
 * ClaimsPrincipal.
 */
using System.Security.Claims;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

public interface ITicketUserProvider
{
    bool TryGetUserTicket(out string ticket);
    bool TryGetUserTicket(ClaimsPrincipal? user, out string ticket);
}
