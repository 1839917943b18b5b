using System.ComponentModel;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип действия, которое происходит с элементами дашборда
/// </summary>
public enum DashboardItemActionType
{
    /// <summary>
    /// Закладка(наверное, для быстрой смены значений на дашборде, которые она потом возвращает)
    /// </summary>
    [Description("bookmark")]
    Bookmark,

    /// <summary>
    /// Навигация, как вариант, перемещение по документу, перемотка.
    /// </summary>
    [Description("navigation")]
    Navigate,

    /// <summary>
    /// Навигация по разделу или ссылка
    /// </summary>
    [Description("navigation")]
    ExternalNavigate,
}
