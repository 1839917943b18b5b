/*
 * Binds the Visualization configuration section; MaxSeriesLimit is 100 unless the configuration
 * overrides it.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

public sealed class VisualizationSettings : ISettings
{
    [JsonIgnore]
    public string Section => "Visualization";

    public int MaxSeriesLimit { get; init; } = 100;
}
