/*
 * Holds access-modifier links for a listed application; Children and Parent are left out of
 * written JSON when null, while Self has no such condition.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.GetApplications;

public sealed record ExternalApplicationListItemResourceModifierResponse
{
    public string Self { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Parent { get; init; }
}
