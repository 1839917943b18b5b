/*
 * Returns a variable with its Id, using the same application_id and value_variable JSON names as
 * VariableRequest so both shapes match.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Variable;

public sealed class VariableResponse
{
	public int Id { get; set; }

	[JsonPropertyName("application_id")] 
	public Guid ApplicationId { get; set; }

	[JsonPropertyName("value_variable")] 
	public string Value { get; set; }

    public string Title { get; set; }
}
