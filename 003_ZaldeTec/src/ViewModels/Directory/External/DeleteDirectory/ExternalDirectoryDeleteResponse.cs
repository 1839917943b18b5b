using System.Text.Json.Serialization;
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.Directory.External.DeleteDirectory;

/// <summary>
/// The external form of the directory delete result, shaped like ExternalApplicationDeleteResponse:
/// null fields drop out of the JSON.
/// </summary>
public sealed record ExternalDirectoryDeleteResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Success { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string>? Errors { get; init; }
}

internal static class ExternalDirectoryDeleteResponseMapper
{
    /// <summary>
    /// Passes values straight through.
    /// </summary>
    internal static ExternalDirectoryDeleteResponse ToExternalDirectoryDeleteResponse(this SuccessResponse response)
    {
        return new ExternalDirectoryDeleteResponse
        {
            Success = response.Success,
            Id = response.Id,
            Errors = response.Errors
        };
    }
}
