using System.Text.Json.Serialization;

namespace ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;


/// <summary>
/// Перечень типов итогов
/// </summary>
public enum TotalsModeType
{
    /// <summary>
    /// По полю
    /// </summary>
    Field,

    /// <summary>
    /// По графу
    /// </summary>
    All
}
