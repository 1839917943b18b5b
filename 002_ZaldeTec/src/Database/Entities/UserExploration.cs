using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.ExplorationConfigs;

#pragma warning disable CS8618
namespace ZaldeTec.Database.Entities;

/// <summary>
/// Settings of one user for one dashboard item or layout, identified by OwnerId and
/// DashboardItemId.
/// </summary>
public sealed class UserExploration
{
    /// <summary>
    /// The obsolete ExplorationTyped and ExplorationConfigs are both mapped jsonb columns. Obsolete
    /// only warns, so code can still read and write either.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Идентификатор элемента или разметки, в котором находятся эти настройки
    /// </summary>
    public int DashboardItemId { get; set; }

    /// <summary>
    /// Элемент дашборда или разметка, в котором находятся эти настройки
    /// </summary>
    public DashboardItem DashboardItem { get; set; }

    /// <summary>
    /// Владелец настроек
    /// </summary>
    public string OwnerId { get; set; }

    /// <summary>
    /// Конфигурация dataConfig для отображения в анализе
    /// </summary>
    [Column(TypeName = "jsonb")]
    [Obsolete("Использовать ExplorationConfigs")]
    public Dictionary<string, DataConfig> ExplorationTyped { get; set; }

    /// <summary>
    /// Конфигурация dataConfig для отображения в анализе
    /// </summary>
    [Column(TypeName = "jsonb")]
    public Exploration ExplorationConfigs { get; set; }
}
