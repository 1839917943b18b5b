/*
 * Request body for a variable; its JSON names are application_id and value_variable, while Title
 * keeps the default naming.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Variable;

public sealed record VariableRequest
{
	[JsonPropertyName("application_id")] 
	public Guid ApplicationId { get; set; }

	[JsonPropertyName("value_variable")] 
	public string Value { get; set; }

    public string Title { get; set; }
}
