using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels;

public sealed class ResourceModifierViewModel
{
    public string Self { get; set; }

    /// <summary>
    /// Children and Parent are left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Parent { get; set; }
}
