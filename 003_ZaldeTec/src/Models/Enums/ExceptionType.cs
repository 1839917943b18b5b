using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип sql ошибки, возникающий при тестировании модели
/// </summary>
public enum ExceptionType
{
    /// <summary>
    /// None is first, so it is the default value zero.
    /// </summary>
    None,
    UnknownDatabase,
    UnknownSchema,
    UnknownTable,
    NoCommonType,
    TypeMismatch
}
