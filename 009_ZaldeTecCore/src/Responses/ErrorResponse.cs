using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Body of an error reply: <c>{ "errors": "..." }</c>, the shape the API documents for
/// ErrorResponse and the one AuditApiMiddleware reads back into <see cref="Error"/>.
/// The other members are written only when set.
/// </summary>
public class ErrorResponse
{
    /// <summary>
    /// Error with its message, optionally with details (for example field name: field error),
    /// a trace id and additional information.
    /// </summary>
    [JsonConstructor]
    public ErrorResponse(
        string? error,
        IDictionary<string, string?>? details = null,
        string? traceId = null,
        string? additionalInfo = null)
    {
        Error = error;
        Details = details;
        TraceId = traceId;
        AdditionalInfo = additionalInfo;
    }

    /// <summary>
    /// Several messages are joined into one text, one message per line.
    /// </summary>
    public ErrorResponse(IEnumerable<string> errors, string? additionalInfo = null)
        : this(string.Join(Environment.NewLine, errors), additionalInfo: additionalInfo)
    {
    }

    /// <summary>
    /// Error message.
    /// </summary>
    [JsonPropertyName("errors")]
    public string? Error { get; }

    /// <summary>
    /// Details of the error, e.g. field name: field error.
    /// </summary>
    [JsonPropertyName("details")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IDictionary<string, string?>? Details { get; }

    /// <summary>
    /// Id of the trace (Activity) of the failed request.
    /// </summary>
    [JsonPropertyName("traceId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TraceId { get; }

    /// <summary>
    /// Additional information.
    /// </summary>
    [JsonPropertyName("additionalInfo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdditionalInfo { get; }

    public override string ToString() => Error ?? string.Empty;
}

/// <summary>
/// Error reply whose body is a value of type <typeparamref name="T"/>: <c>{ "errors": value }</c>.
/// </summary>
public class ErrorResponse<T> : OperationResponse<T>
{
    public ErrorResponse(T errors) : base(errors)
    {
    }
}
