/*
 * Access-modifier links returned for a changed application; Children and Parent are left out of
 * written JSON when null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.PutApplication;

public sealed record ExternalApplicationChangeResourceModifierResponse
{
    public string Self { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Parent { get; init; }
}
