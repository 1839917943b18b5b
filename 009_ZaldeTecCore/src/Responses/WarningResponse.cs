using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply to an operation that ended with a warning: <c>{ "warning": message, "id": id }</c>.
/// Sent with status 200 like a success; id 0 means no record was created or changed.
/// </summary>
public class WarningResponse
{
    public WarningResponse(string? warning, int id)
    {
        Warning = warning;
        Id = id;
    }

    /// <summary>
    /// Warning message.
    /// </summary>
    [JsonPropertyName("warning")]
    public string? Warning { get; }

    /// <summary>
    /// Id of the created or changed record, 0 if none.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; }
}
