using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;


namespace ZaldeTec.ViewModels.Token.External.PostToken;

/// <summary>
/// Secciones accesibles para el actor. Todo lo que sea superior a 0 representa acceso.
/// </summary>
public sealed record ExternalTokenAccessibleSectionsResponse
{
	/// <summary>
	/// 0: no accesible (no mostrado), superior a 0: accesible.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public required int Admin { get; init; }

	/// <summary>
	/// 0: no accesible (no mostrado), superior a 0: accesible.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public required int Data { get; init; }

	/// <summary>
	/// 0: no accesible (no mostrado), superior a 0: accesible.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public required int Directories { get; init; }
}
