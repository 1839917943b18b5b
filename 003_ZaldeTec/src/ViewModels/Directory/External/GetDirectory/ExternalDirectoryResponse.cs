/*
 * Defines the JSON response for a single directory and an extension method that builds it from a
 * DirectoryExportViewModel. The mapper copies the four scalar fields straight across and rebuilds
 * the access-modifier block field by field. The response therefore never holds the view model's
 * own modifier type. Children is a Dictionary, a reference type, so it is assigned rather than
 * copied, and the response and its source share one dictionary instance.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Directory.External.GetDirectory;

/// <summary>
/// Self is serialized even when null, while Children and Parent are omitted when null.
/// </summary>
public sealed record ExternalDirectoryResourceModifierResponse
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

public sealed record ExternalDirectoryResponse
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

    [JsonPropertyName("accessModifiers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDirectoryResourceModifierResponse? AccessModifiers { get; init; }
}

internal static class ExternalDirectoryResponseMapper
{
    /// <summary>
    /// The source is dereferenced without a null check, so a null directory throws at the first
    /// field read.
    /// </summary>
    internal static ExternalDirectoryResponse ToExternalDirectoryResponse(this DirectoryExportViewModel directory)
    {
        return new ExternalDirectoryResponse
        {
            Id = directory.Id,
            Name = directory.Name,
            IsPersonal = directory.IsPersonal,
            Description = directory.Description,
            AccessModifiers = directory.AccessModifiers is not null
                ? new ExternalDirectoryResourceModifierResponse
                {
                    Self = directory.AccessModifiers.Self,
                    Children = directory.AccessModifiers.Children,
                    Parent = directory.AccessModifiers.Parent
                }
                : null
        };
    }
}
