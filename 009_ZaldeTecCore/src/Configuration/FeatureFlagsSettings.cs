/*
 * Binds the FeatureFlags configuration section; ReduceCasts stays false unless the configuration
 * sets it.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

public class FeatureFlagsSettings : ISettings
{
    [JsonIgnore]
    public string Section => "FeatureFlags";

    public bool ReduceCasts { get; init; }
}
