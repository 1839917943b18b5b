using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.Access.Interfaces
{
    /// <summary>
    /// Access is checked by ticket rather than by user id. The resource is given as a type plus an
    /// id of any type T, so no loaded entity is needed. The array from GetAllowedOperations has
    /// nullable elements, so some entries may be null.
    /// </summary>
    public interface ITicketUserAccessChecker
    {
        /// <summary>
        /// Проверить доступ пользователя с определённым тикетом к ресурсу
        /// </summary>
        /// <param name="resourceType">Тип ресурса</param>
        /// <param name="resourceId">ID ресурса</param>
        /// <param name="accessOperation">Операция доступа</param>
        /// <param name="ticket">Тикет пользователя</param>
        /// <param name="cToken"></param>
        /// <typeparam name="T">Тип ID ресурса</typeparam>
        /// <returns></returns>
        Task<bool> CheckByTicketAsync<T>(ResourceType resourceType, T resourceId, AllowOperationType accessOperation,
            string ticket, CancellationToken cToken = default);
        
        /// <summary>
        /// Получить допустимые операции доступа
        /// </summary>
        /// <returns></returns>
        AllowOperationType?[] GetAllowedOperations();
    }
}
