using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип панели управления
/// </summary>
public enum DashboardType
{
    /// <summary>
    /// Общие
    /// </summary>
    Shared = 0,

    /// <summary>
    /// Персональные
    /// </summary>
    Custom = 1,
}
