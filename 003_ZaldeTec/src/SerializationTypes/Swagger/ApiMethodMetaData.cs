namespace ZaldeTec.SerializationTypes.Swagger;

/// <summary>
/// Class for serializing Api method metadata
/// </summary>
public sealed class ApiMethodMetaData
{
	/// <summary>
	/// Url of the Api method
	/// </summary>
	public string Url { get; set; }

	/// <summary>
	/// Type of the method
	/// </summary>
	public string Method { get; set; }

	/// <summary>
	/// End of support. If null, support ticket did not expired.
	/// </summary>
	public string SupportEnd { get; set; }

	/// <summary>
	/// Method description
	/// </summary>
	public string Description { get; set; }
}
