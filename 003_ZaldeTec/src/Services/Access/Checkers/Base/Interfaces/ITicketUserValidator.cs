/*
 * Checks asynchronously whether a ticket string is valid; cancellation is optional.
 */
namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

public interface ITicketUserValidator
{
    public Task<bool> ValidateTicketAsync(string ticket, CancellationToken cToken = default);
}
