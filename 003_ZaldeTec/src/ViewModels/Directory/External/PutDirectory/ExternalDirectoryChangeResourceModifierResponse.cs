/*
 * Holds the resource paths returned with a changed directory: Self is always serialized, even when
 * null, while Children and Parent are omitted from JSON when null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Directory.External.PutDirectory;

public sealed record ExternalDirectoryChangeResourceModifierResponse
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
