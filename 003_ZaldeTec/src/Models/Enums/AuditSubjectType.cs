using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Serialized to JSON by member name, so renaming a member changes the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AuditSubjectType
{
    /// <summary>
    /// Пользователь
    /// </summary>
    User = 1,

    /// <summary>
    /// Группа пользователей
    /// </summary>
    UserGroup = 2
}
