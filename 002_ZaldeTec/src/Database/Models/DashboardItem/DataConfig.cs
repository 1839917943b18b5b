using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.DashboardItem;

/// <summary>
/// One shelf of a dashboard item's data configuration: its kind and the items placed on it.
/// </summary>
public sealed record DataConfig(GraphDataConfigSchemaType Type, List<DataConfigItem> Data)
{
    /// <summary>Settable: the graph handlers trim or replace a shelf's items in place.</summary>
    public List<DataConfigItem> Data { get; set; } = Data;
}
