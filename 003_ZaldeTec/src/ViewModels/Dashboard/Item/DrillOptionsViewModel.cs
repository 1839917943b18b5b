/*
 * Describes a drill request as JSON: the element type, written as a string, and a target made of a
 * measure, a top-level column and the key chain.
 */
using ZaldeTec.SerializationTypes.Enums;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DrillOptionsViewModel
{
	[JsonPropertyName("type")]
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public ElementType ElementType { get; set; }
	/// <summary>
	/// Target and ElementsChain start non-null, so a field missing from the input leaves them
	/// empty.
	/// </summary>
	[JsonPropertyName("drillTarget")]
	public DrillTarget Target { get; set; } = new DrillTarget();
}

public sealed class DrillTarget
{
	[JsonPropertyName("measure")]
	public string? Measure { get; set; }
	[JsonPropertyName("zeroKey")]
	public string? TopLevelColumnName { get; set; }
	[JsonPropertyName("keys")]
	public List<string> ElementsChain { get; set; } = new List<string>();
}
