using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Действие при получении токена пользователем
/// </summary>
public enum ActionReceiveToken
{
    /// <summary>
    /// Перенаправить на страницу получения токена
    /// </summary>
    Redirect = 1,
    
    /// <summary>
    /// Не авторизован, выйти из тулбара
    /// </summary>
    Unauthorize = 2
}
