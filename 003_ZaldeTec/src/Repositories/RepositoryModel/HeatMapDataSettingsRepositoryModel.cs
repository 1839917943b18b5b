using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Repositories.RepositoryModel;

/// <summary>
/// Record equality compares Id, field, sort and axis together, so otherwise identical settings with
/// different Id values are not equal.
/// </summary>
public record HeatMapDataSettingsRepositoryModel : IDataSettingsRepositoryModel
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Идентификатор поля
    /// </summary>
    [Required]
    public int DashboardItemFieldId { get; set; }

    /// <summary>
    /// Идентификатор сортировки
    /// </summary>
    public int SortId { get; set; }

    /// <summary>
    /// Используется данная сортировка для этой оси
    /// </summary>
    public SortAxis ApplyForAxis { get; set; }
}
