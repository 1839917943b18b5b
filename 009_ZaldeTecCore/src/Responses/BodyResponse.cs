using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Named data of a reply: <c>{ "name": name, "value": value }</c>.
/// </summary>
public sealed class BodyResponse<T>
{
    public BodyResponse(string name, T value)
    {
        Name = name;
        Value = value;
    }

    /// <summary>
    /// Name of the data.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; }

    /// <summary>
    /// The data.
    /// </summary>
    [JsonPropertyName("value")]
    public T Value { get; }
}
