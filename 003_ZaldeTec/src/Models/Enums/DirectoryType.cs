using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип директории
/// </summary>
public enum DirectoryType
{
    /// <summary>
    /// Общие директори
    /// </summary>
    Shared = 0,

    /// <summary>
    /// Персональная  директория
    /// </summary>
    Personal = 1
}
