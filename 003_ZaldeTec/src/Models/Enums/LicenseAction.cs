using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Перечень дейтсвий над страницами панели администратора.
/// Используется для указания действий над страницами разного типа(пользователи, группы, лиценции и т.д)
/// </summary>
public enum LicenseAction 
{
    /// <summary>
    /// Не указано
    /// </summary>
    undefined,

    /// <summary>
    /// Скрытие содержимого
    /// </summary>
    hide,

    /// <summary>
    /// Блокировка содержимого
    /// </summary>
    block
}
