using ZaldeTec.Core.Interfaces.DataConfig;

namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

/// <summary>
/// Display settings of a data-config item: its width and the width it had before the last change.
/// </summary>
public sealed class DataConfigItemSettings : IDataConfigItemSettings
{
    public double? Width { get; set; }
    public double? OldWidth { get; set; }
}
