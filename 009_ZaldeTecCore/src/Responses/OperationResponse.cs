using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply of an operation that did not succeed, carrying its errors: <c>{ "errors": value }</c>,
/// the same JSON as <see cref="ErrorResponse"/> when <typeparamref name="T"/> is string.
/// The HTTP status is set by the result that carries it.
/// </summary>
public class OperationResponse<T>
{
    public OperationResponse(T errors)
    {
        Errors = errors;
    }

    /// <summary>
    /// Errors of the operation.
    /// </summary>
    [JsonPropertyName("errors")]
    public T Errors { get; }
}
