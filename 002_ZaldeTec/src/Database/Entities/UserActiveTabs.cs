using System.ComponentModel.DataAnnotations;

#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
namespace ZaldeTec.Database.Entities;

/// <summary>
/// Each row holds the tab index a user last selected in one dashboard item. Required adds nothing
/// on the int properties, because non-nullable value types are already required.
/// </summary>
public sealed class UserActiveTabs
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    [Required]
    public required string UserId { get; set; }

    /// <summary>
    /// Идентификатор аналитической панели
    /// </summary>
    [Required]
    public int DashboardId { get; set; }

    /// <summary>
    /// Идентификатор элемента Дашборда
    /// </summary>
    [Required]
    public int ItemId { get; set; }

    /// <summary>
    /// Индекс активной вкладки
    /// </summary>
    [Required]
    public int ActiveTabIndex { get; set; }
}
