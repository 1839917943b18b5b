/*
 * Describes one function entry in JSON; every property is required and init-only, so each instance
 * is fully set when created and cannot change afterward.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Formula.External.GetFunctions;

public sealed record ExternalFunctionResponse
{
    /// <summary>
    /// The attribute names, not the property names, decide the JSON keys.
    /// </summary>
    [JsonPropertyName("id")]
    public required int Id { get; init; }
    
    [JsonPropertyName("function")]
    public required string Function { get; init; }
    
    [JsonPropertyName("descriptions")]
    public required string Descriptions { get; init; }
    
    [JsonPropertyName("syntax")]
    public required string Syntax { get; init; }
    
    [JsonPropertyName("withBrackets")]
    public required bool WithBrackets { get; init; }
}
