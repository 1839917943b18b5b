using System.Text.Json.Serialization;

namespace ZaldeTec.SerializationTypes.Responses.Common;

/// <summary>
/// Data Body Response
/// </summary>
public sealed class DataBodyResponse<TData>
{
	/// <summary>
	/// .Ctor
	/// </summary>
	public DataBodyResponse(TData data)
	{
		Data = data;
	}

	/// <summary>
	/// Data
	/// </summary>
	[JsonPropertyName("data")]
	public TData Data { get; set; }
}

/// <summary>
/// A non-generic helper, so callers let the compiler infer TData instead of naming it.
/// </summary>
public static class DataBodyResponse
{
	public static DataBodyResponse<TData> Create<TData>(TData data)
	{
		return new DataBodyResponse<TData>(data);
	}
}
