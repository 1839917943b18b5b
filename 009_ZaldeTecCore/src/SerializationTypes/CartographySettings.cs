/*
 * Describes one settings group holding a single required string, the tile layer URL template,
 * whose {s}, {z}, {x} and {y} placeholders stay unexpanded in the default value.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record CartographySettings : ISettingsGroupMetadata
{
	public string Title() => "Картография";

	[JsonPropertyName("tileLayerUrl")]
	public SettingMetadata TileLayerUrl { get; init; } = new()
	{
		Type = "string",
		Value = "https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png",
		Key = "cartography.tileLayerUrl",
		Title = "URL-адрес сервера картографии",
		Required = "true"
	};

	public IEnumerable<SettingMetadata> GetMetadatas()
	{
		yield return TileLayerUrl;
	}
}
