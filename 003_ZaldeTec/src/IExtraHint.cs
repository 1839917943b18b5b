/*
 * Extra hint contract that adds a string Key to the base data-config item properties.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

public interface IExtraHint : IBaseDataConfigItemProperties
    {
        string Key { get; set; }
    }
