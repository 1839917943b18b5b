using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DataConfig;

namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

/// <summary>
/// One item of a data config (a field, formula, filter, sort or top-N): its kind, its properties
/// and its display settings. Stored as JSON (applied filters, RLS filters).
/// </summary>
public sealed class DataConfigItem : IConfigValueType, IDataConfigProperties<DataConfigItemProperties>,
    IDataConfigSettings<DataConfigItemSettings>, ICloneable<DataConfigItem>
{
    public DataConfigItem()
    {
    }

    public DataConfigItem(ConfigValueType type, DataConfigItemProperties properties)
    {
        Type = type;
        Properties = properties;
    }

    public ConfigValueType Type { get; set; }

    public DataConfigItemProperties Properties { get; set; }

    public DataConfigItemSettings Settings { get; set; }

    /// <summary>
    /// The data source the item's field belongs to, when it is known.
    /// </summary>
    public int? DataSourceId { get; set; }

    /// <summary>
    /// A copy that shares nothing with this item.
    /// </summary>
    public DataConfigItem DeepCopy() =>
        new(Type, Properties?.DeepCopy())
        {
            Settings = Settings == null ? null : new DataConfigItemSettings { Width = Settings.Width, OldWidth = Settings.OldWidth },
            DataSourceId = DataSourceId
        };
}
