using ZaldeTec.Models;
using ZaldeTec.Repositories.RepositoryModel;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Each application has two keys: an internal int and an external Guid. Every lookup here comes in
/// both forms. Methods ending in OrDefault or OrNull give null when nothing matches. The others
/// throw EvvivioKitchenException instead. The batch lookups and the two id maps also throw on a
/// missing id by default. Pass false for the flag to get only the matches; the list or map may then
/// hold fewer entries than ids were asked for. GetAppsAsync and the OrDefault methods return the
/// Application entity. The by-id lookup inherited from IGetByIdRepository returns an operation
/// result over ApplicationRepositoryModel instead. Callers switching between the two get different
/// shapes.
/// </summary>
public interface IApplicationRepository : IGetByIdRepository<int, OperationResult<ApplicationRepositoryModel>>
{
    /// <summary>
    /// Получает приложение по его внешнему идентификатору или null.
    /// </summary>
    /// <param name="id">Внешний идентификатор (Guid).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Приложение или null.</returns>
    Task<Application> GetAppOrDefaultAsync(System.Guid id, CancellationToken cToken = default);
    
    /// <summary>
    /// Получает приложение по внутреннему идентификатору или null.
    /// </summary>
    /// <param name="id">Внутренний идентификатор (int).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Приложение или null.</returns>
    Task<Application> GetAppOrDefaultAsync(int id, CancellationToken cToken = default);
    
    /// <summary>
    /// Получает приложение по его внешнему идентификатору.
    /// </summary>
    /// <param name="id">Внешний идентификатор (Guid).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Приложение.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено.</exception>
    Task<Application> GetAppAsync(System.Guid id, CancellationToken cToken = default);

    /// <summary>
    /// Получает приложение по внутреннему идентификатору.
    /// </summary>
    /// <param name="id">Внутренний идентификатор (int).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Приложение.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено.</exception>
    Task<Application> GetAppAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Получает внешний идентификатор приложения по внутреннему.
    /// </summary>
    /// <param name="internalId">Внутренний идентификатор (int).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Внешний идентификатор или null.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено.</exception>
    Task<System.Guid?> GetAppExternalIdOrNullAsync(int internalId, CancellationToken cToken = default);

    /// <summary>
    /// Получает внутренний идентификатор приложения по внешнему.
    /// </summary>
    /// <param name="externalId">Внешний идентификатор (Guid).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Внутренний идентификатор или null.</returns>
    Task<int?> GetAppInternalIdOrNullAsync(System.Guid externalId, CancellationToken cToken = default);
    
    /// <summary>
    /// Получает внешний идентификатор приложения по внутреннему.
    /// </summary>
    /// <param name="internalId">Внутренний идентификатор (int).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Внешний идентификатор.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено.</exception>
    Task<System.Guid> GetAppExternalIdAsync(int internalId, CancellationToken cToken = default);

    /// <summary>
    /// Получает внутренний идентификатор приложения по внешнему.
    /// </summary>
    /// <param name="externalId">Внешний идентификатор (Guid).</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Внутренний идентификатор.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено.</exception>
    Task<int> GetAppInternalIdAsync(System.Guid externalId, CancellationToken cToken = default);
    
    /// <summary>
    /// Получает приложения по внешним идентификаторам.
    /// </summary>
    /// <param name="ids">Внешние идентификаторы (Guid).</param>
    /// <param name="throwIfNotFound">Флаг, бросать ли исключение, если приложение не найдено.</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Список приложений.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено (если throwIfNotFound = true).</exception>
    Task<List<Application>> GetAppsAsync(IEnumerable<System.Guid> ids, bool throwIfNotFound = true, CancellationToken cToken = default);

    /// <summary>
    /// Получает приложения по внутренним идентификаторам.
    /// </summary>
    /// <param name="ids">Внутренние идентификаторы (int).</param>
    /// <param name="throwIfNotFound">Флаг, бросать ли исключение, если приложение не найдено.</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Список приложений.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено (если throwIfNotFound = true).</exception>
    Task<List<Application>> GetAppsAsync(IEnumerable<int> ids, bool throwIfNotFound = true, CancellationToken cToken = default);

    /// <summary>
    /// Получает словарь соответствия внешних и внутренних идентификаторов приложений.
    /// </summary>
    /// <param name="ids">Внешние идентификаторы (Guid).</param>
    /// <param name="throwIfAppNotFound">Флаг, бросать ли исключение, если приложение не найдено.</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Словарь: внешний ID -> внутренний ID.</returns>
    /// <exception cref="EvvivioKitchenException">Приложение не найдено (если throwIfNotFound = true).</exception>
    Task<Dictionary<System.Guid, int>> GetExternalToInternalAppIdMapAsync(IEnumerable<System.Guid> ids, bool throwIfAppNotFound = true, CancellationToken cToken = default);

    /// <summary>
    /// Получает словарь соответствия внутренних и внешних идентификаторов приложений.
    /// </summary>
    /// <param name="ids">Внутренние идентификаторы (int).</param>
    /// <param name="throwIfAppNotFound">Флаг, бросать ли исключение, если приложение не найдено.</param>
    /// <param name="cToken"> Токен отмены операции.</param>
    /// <returns>Словарь: внутренний ID -> внешний ID.</returns>
    Task<Dictionary<int, System.Guid>> GetInternalToExternalAppIdMapAsync(IEnumerable<int> ids, bool throwIfAppNotFound = true, CancellationToken cToken = default);
}
