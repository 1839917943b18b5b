using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using DataConfig = ZaldeTec.Database.Models.DashboardItem.DataConfig;
using DataConfigAdditional = ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional;

namespace ZaldeTec.ViewModels.Dashboard.Item;

/// <summary>
/// Old View Model for dashboard items
/// </summary>
public record DashboardItemBaseViewModelOld
{
    /// <summary>
    /// Id is left out of the output while it is 0, so unsaved items carry no id.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Id { get; set; }

    /// <summary>
    /// There is no explicit JSON name, so the serializer's naming policy decides it.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// A model that contains data definitions that defines the structure of configs.
    /// </summary>
    /// <remarks>
    /// This needs to be in a dictionary with data config and a value as a list. Serialization thing.
    /// </remarks>
    [JsonPropertyName("data_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, DataConfig> DataConfigs { get; set; }

    [JsonPropertyName("data_configs_additional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DataConfigAdditional DataConfigAdditional { get; set; }

    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, DataConfigItem> FlatDataConfigs { get; set; }

    public DashboardItemBaseViewModelOld()
    {
        // This is created up front so data_configs_additional is written even when never assigned;
        // only setting it to null drops it.
        DataConfigAdditional = new DataConfigAdditional();
    }
}
