using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Common.External;

/// <summary>
/// External contract of a success reply, for responses that add no members of their own. Null
/// properties are left out of the JSON.
/// </summary>
public abstract record BaseExternalSuccessResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Success { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string>? Errors { get; init; }
}
