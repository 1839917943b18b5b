/*
 * Serializable drill state of a dashboard item: the open columns and rows as string lists, and a
 * DrillLevel under maxCurrentLevel.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DrillState
{
    [JsonPropertyName("openColumns")]
    public List<string> OpenColumns { get; set; }

    [JsonPropertyName("openRows")]
    public List<string> OpenRows { get; set; }

    [JsonPropertyName("maxCurrentLevel")]
    public DrillLevel MaxCurrentLevel { get; set; }
}
