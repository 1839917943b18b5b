/*
 * Defines the JSON body for a directory returned after a change, and an extension method that
 * turns an internal success-with-data result into the external success envelope. The mapper takes
 * the success flag and the data's name from the wrapper and copies the directory fields from
 * Data.Value. It then places the new record in an ExternalBodyResponse under that name.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Responses;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Directory.External.PutDirectory;

public sealed record ExternalDirectoryChangeResponse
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
    public ExternalDirectoryChangeResourceModifierResponse? AccessModifiers { get; init; }
}

internal static class ExternalDirectoryChangeResponseMapper
{
    /// <summary>
    /// Data.Value is read repeatedly with no null check, so the wrapper must carry a directory
    /// before this is called.
    /// </summary>
    internal static ExternalSuccessWithDataResponse<ExternalDirectoryChangeResponse>
        ToExternalDirectoryChangeResponse(
            this SuccessWithDataResponse<DirectoryExportViewModel> response)
    {
        var success = response.Success;
        // This is the wrapper's own Name, distinct from Data.Value.Name. The first goes to the
        // ExternalBodyResponse constructor, and the second fills the record's Name.
        var name = response.Data.Name;
        var directory = new ExternalDirectoryChangeResponse
        {
            Id = response.Data.Value.Id,
            Name = response.Data.Value.Name,
            IsPersonal = response.Data.Value.IsPersonal,
            Description = response.Data.Value.Description,
            AccessModifiers = response.Data.Value.AccessModifiers is not null
                ? new ExternalDirectoryChangeResourceModifierResponse
                {
                    Self = response.Data.Value.AccessModifiers.Self,
                    Children = response.Data.Value.AccessModifiers.Children,
                    Parent = response.Data.Value.AccessModifiers.Parent
                }
                : null
        };

        return new ExternalSuccessWithDataResponse<ExternalDirectoryChangeResponse>(
            success,
            new ExternalBodyResponse<ExternalDirectoryChangeResponse>(name, directory));
    }
}
