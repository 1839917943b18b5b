/*
 * Holds the optional id of the linked dashboard item field.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

public interface IBaseDataConfigItemProperties
{
    public int? DashboardItemFieldId { get; set; }
}
