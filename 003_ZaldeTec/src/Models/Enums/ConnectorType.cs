using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Вариации подключения основной БД
/// </summary>
public enum ConnectorType
{
    /// <summary>
    /// Локальная группа
    /// </summary>
    LocalGroup = 1,
    
    /// <summary>
    /// Подключение к Ldap
    /// </summary>
    Ldap = 2,
    
    /// <summary>
    /// Подклчюение к OpenId
    /// </summary>
    OpenId = 3
}
