using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Services.Access.Interfaces;

/// <summary>
/// This only reports whether the ticket is valid. It does not say which user the ticket belongs to.
/// </summary>
public interface ITicketUserValidator
{
    /// <summary>
    /// Проверить действительность тикета
    /// </summary>
    /// <param name="ticket">Тикет</param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task<bool> ValidateTicketAsync(string ticket, CancellationToken cToken = default);
}
