using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply whose body is a value under "data": <c>{ "data": value }</c>.
/// </summary>
public sealed class DataResponse<T>
{
    public DataResponse(T data)
    {
        Data = data;
    }

    [JsonPropertyName("data")]
    public T Data { get; }
}

/// <summary>
/// A non-generic helper, so callers let the compiler infer T instead of naming it.
/// </summary>
public static class DataResponse
{
    public static DataResponse<T> Create<T>(T data)
    {
        return new DataResponse<T>(data);
    }
}
