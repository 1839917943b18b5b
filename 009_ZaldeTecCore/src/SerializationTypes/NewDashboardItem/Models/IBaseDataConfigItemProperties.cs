namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

/// <summary>
/// Базовый интерфейс для <seealso cref="ZaldeTec.Core.DTOs.NewDashboardItemDTO.DataConfig.BaseDataConfigItemDTO"/>
/// </summary>
public interface IBaseDataConfigItemProperties
{
    /// <summary>
    /// Nullable, so an item may have no dashboard item field.
    /// </summary>
    public int? DashboardItemFieldId { get; set; }
}
