/*
 * Describes one settings group with a single boolean flag, stored under key adlogin.EnableAdLogin,
 * defaulting to false and returned by GetMetadatas as its only entry.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record AdLoginSettings : ISettingsGroupMetadata
{
	public string Title() => "Настройки входа пользователей из Active Directory";

	[JsonPropertyName("EnableAdLogin")]
	public SettingMetadata EnableAdLogin { get; init; } = new()
	{
		Type = "bool",
		Value = "false",
		Key = "adlogin.EnableAdLogin",
		Title = "Разрешить вход через AD",
		Required = "true"
	};

	public IEnumerable<SettingMetadata> GetMetadatas()
	{
		yield return EnableAdLogin;
	}
}
