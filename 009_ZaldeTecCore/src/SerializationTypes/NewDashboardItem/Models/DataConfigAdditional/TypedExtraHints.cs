using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

/// <summary>
///     Schema of the "extra_hints" property (see <see cref="GraphDataConfigSchema.DashboardConfigExtraHints" />).
///     This should always stay the same across dashboard types.
/// </summary>
public sealed record TypedExtraHints : IExtraHints
{
    /// <summary>
    /// Starts as an empty list, so JSON without "current_keys" gives an empty list rather than
    /// null.
    /// </summary>
    [JsonPropertyName("current_keys")]
    public List<string> CurrentKeys { get; set; } = new();

    /// <summary>
    /// Defaults to an empty dictionary when "flat_data_configs" is absent.
    /// </summary>
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, TypeProperties> ExtraHintsValue { get; set; } = new();
}
