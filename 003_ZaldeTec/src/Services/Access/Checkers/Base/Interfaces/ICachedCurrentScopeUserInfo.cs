using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

/// <summary>
/// UserIdOrNull can be null, so check it before use. Cache entries can be invalidated by user id or
/// by ticket, and WarmUpUserInfosAsync preloads several users at once.
/// </summary>
public interface ICachedCurrentScopeUserInfo
{
    /// <summary>
    /// Пользователь из объекта
    /// </summary>
    string? UserIdOrNull { get; }

    /// <summary>
    /// Является ли этот пользователь пользователем ссылки
    /// </summary>
    bool IsSharedLinkUser { get; }

    /// <summary>
    /// Информация о пользователе из объекта. Кеширует результат
    /// </summary>
    /// <returns>Информация о пользователе</returns>
    Task<UserInfo> GetInfoAsync();

    /// <summary>
    /// Гидрирует кеш данными пользователей
    /// </summary>
    /// <param name="userIds">Пользователи для гидрации</param>
    Task WarmUpUserInfosAsync(IEnumerable<string> userIds);

    /// <summary>
    /// Инвалидирует данные кеша о пользователе по идентификатору пользователя
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    Task InvalidateUserInfoByUserIdAsync(string userId);

    /// <summary>
    /// Инвалидирует данные кеша о пользователе по токену
    /// </summary>
    /// <param name="ticket">Токен</param>
    Task InvalidateUserInfoByTicketAsync(string ticket);
}
