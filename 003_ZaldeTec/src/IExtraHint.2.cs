/*
 * An extra hint item: the base data-config item properties plus a string Key.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

public interface IExtraHint : IBaseDataConfigItemProperties
{
    string Key { get; set; }
}
