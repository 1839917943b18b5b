/*
 * Defines the JSON shape of one directory in a list: id, name, personal flag, description, and an
 * optional nested block of resource paths made of self, children keyed by name, and parent.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Directory.External.GetDirectories;

/// <summary>
/// Children and Parent are left out of the JSON when null, but Self is written even when null; Self
/// has no explicit property name, so its JSON key follows the serializer's naming policy.
/// </summary>
public sealed record ExternalDirectoryListItemResourceModifierResponse
{
    /// <example>/RE_ST_X00001_1S</example>
    public string? Self { get; init; }

    /// <example>{"query": "/RE_ST_X00001_1S/query"}</example>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? Children { get; init; }

    /// <example>/RE_ST_X00001_1S/query</example>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Parent { get; init; }
}

public sealed record ExternalDirectoryListItemResponse
{
    /// <example>1</example>
    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <example>Atreides Family</example>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <example>false</example>
    [JsonPropertyName("isPersonal")]
    public bool IsPersonal { get; init; }

    /// <example>Main directory of the Atreides family</example>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// When null, the whole accessModifiers key is dropped from the output rather than written as
    /// null.
    /// </summary>
    [JsonPropertyName("accessModifiers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDirectoryListItemResourceModifierResponse? AccessModifiers { get; init; }
}
