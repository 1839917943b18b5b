using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply to a successful change: <c>{ "success": message, "id": id, "errors": [...] }</c>.
/// Id is the id of the created or changed record as text; it and the errors are left out when
/// null.
/// </summary>
public class SuccessResponse
{
    public SuccessResponse(string? success, string? id = null, List<string>? errors = null)
    {
        Success = success;
        Id = id;
        Errors = errors;
    }

    public SuccessResponse(string? success, int id, List<string>? errors = null)
        : this(success, id.ToString(), errors)
    {
    }

    /// <summary>
    /// A Guid id is written in its hyphenated 36-character form.
    /// </summary>
    public SuccessResponse(string? success, Guid id, List<string>? errors = null)
        : this(success, id.ToString(), errors)
    {
    }

    /// <summary>
    /// Success message.
    /// </summary>
    [JsonPropertyName("success")]
    public string? Success { get; }

    /// <summary>
    /// Id of the created or changed record.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; }

    /// <summary>
    /// Errors that did not stop the operation.
    /// </summary>
    [JsonPropertyName("errors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Errors { get; }
}

/// <summary>
/// Reply to a successful operation whose body is a value of type <typeparamref name="T"/>:
/// <c>{ "success": value }</c>.
/// </summary>
public class SuccessResponse<T>
{
    public SuccessResponse(T success)
    {
        Success = success;
    }

    [JsonPropertyName("success")]
    public T Success { get; }
}
