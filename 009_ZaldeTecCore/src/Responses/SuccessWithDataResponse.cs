using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply to a successful change together with the changed object:
/// <c>{ "success": message, "data": { "name": name, "value": value } }</c>.
/// </summary>
public class SuccessWithDataResponse<T> : SuccessResponse
{
    /// <param name="success">Success message.</param>
    /// <param name="name">Name of the data, e.g. "Application" or "Rule".</param>
    /// <param name="value">The data.</param>
    public SuccessWithDataResponse(string? success, string name, T value) : base(success)
    {
        Data = new BodyResponse<T>(name, value);
    }

    /// <summary>
    /// Named data of the reply.
    /// </summary>
    [JsonPropertyName("data")]
    public BodyResponse<T> Data { get; }
}

/// <summary>
/// A non-generic helper, so callers let the compiler infer T instead of naming it.
/// </summary>
public static class SuccessWithDataResponse
{
    /// <summary>
    /// The data is named after its type, e.g. "VariableOverrideResponse".
    /// </summary>
    public static SuccessWithDataResponse<T> Create<T>(T value, string? success)
    {
        return new SuccessWithDataResponse<T>(success, typeof(T).Name, value);
    }
}
