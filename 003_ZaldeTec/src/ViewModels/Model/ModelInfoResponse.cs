/*
 * JSON response reporting whether a model is valid, with an optional model state.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.AppModels;

namespace ZaldeTec.ViewModels.Model;

public sealed class ModelInfoResponse
{
	[JsonPropertyName("isValid")]
	public bool IsValid { get; init; }

	/// <summary>
	/// The state is left out of the written JSON when it is null.
	/// </summary>
	[JsonPropertyName("state")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ModelState? State { get; init; }
}
