using System.Security.Claims;

namespace ZaldeTec.Services.Access.Interfaces
{
    /// <summary>
    /// Try pattern: when false comes back, no ticket was found and the out value must not be used.
    /// </summary>
    public interface ITicketUserProvider
    {
        /// <summary>
        /// Попытаться получить тикет текущего пользователя (параметр RightsService в cookie)
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns></returns>
        bool TryGetUserTicket(out string ticket);
        
        /// <summary>
        /// Попытаться получить тикет пользователя <paramref name="user"/>
        /// </summary>
        /// <param name="user"></param>
        /// <param name="ticket"></param>
        /// <returns></returns>
        bool TryGetUserTicket(ClaimsPrincipal user, out string ticket);
    }
}
