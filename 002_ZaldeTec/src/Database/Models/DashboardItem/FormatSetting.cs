using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem;

/// <summary>
/// The settings of one <see cref="Format"/>. Type names the kind of source ("formula" when the
/// value comes from the formula in RelationSourceField); Rules starts empty rather than null.
/// </summary>
public class FormatSetting
{
    [JsonPropertyName("rules")]
    public List<SettingRule> Rules { get; set; } = new List<SettingRule>();

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("relationSourceField")]
    public RelationSourceField RelationSourceField { get; set; }

    [JsonPropertyName("func")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Func { get; set; }

    [JsonPropertyName("target")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Target { get; set; }
}
