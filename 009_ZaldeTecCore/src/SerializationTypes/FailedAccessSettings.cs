/*
 * Describes the settings group that limits failed sign-in attempts as four SettingMetadata
 * entries, each holding its type, default and key as strings. GetMetadatas yields them in
 * declaration order. Deserialization or a with-expression can replace any default through the
 * init-only properties, and the iterator reads the current property values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record FailedAccessSettings : ISettingsGroupMetadata
{
	public string Title() => "Настройки ограничений неуспешных попыток входа";

	[JsonPropertyName("Enabled")]
	public SettingMetadata Enabled { get; init; } = new()
	{
		Type = "bool",
		Value = "true",
		Key = "failedaccess.Enabled",
		Title = "Включено",
		Required = "false"
	};

	[JsonPropertyName("FailedAccessCount")]
	public SettingMetadata FailedAccessCount { get; init; } = new()
	{
		Type = "number",
		Min = "1",
		Value = "5",
		Key = "failedaccess.FailedAccessCount",
		Title = "Количество неуспешных попыток входа",
		Required = "true"
	};

	/// <summary>
	/// Value stays null here; the default choice is carried by IsSelected on the options, where
	/// BlockedOn is the only one marked true.
	/// </summary>
	[JsonPropertyName("FailedAccessAction")]
	public SettingMetadata FailedAccessAction { get; init; } = new()
	{
		Type = "select",
		Value = null,
		Key = "failedaccess.FailedAccessAction",
		Title = "При превышении кол-ва неуспешных попыток входа",
		IsMulti = "false",
		Required = "true",
		Options = new()
		{
			new() { Value = "MakeInactive", Title = "Деактивировать", Required = null, IsSelected = "false" },
			new() { Value = "BlockedOn", Title = "Заблокировать на время", Required = null, IsSelected = "true" }
		}
	};

	[JsonPropertyName("BlockedOnSettings")]
	public SettingMetadata BlockedOnSettings { get; init; } = new()
	{
		Type = "number",
		Min = "1",
		Value = "5",
		Key = "failedaccess.BlockedOnSettings",
		Title = "Срок блокировки (мин)",
		Required = "true",
		ShowOn = JsonSerializer.Deserialize<JsonDocument>("""
			{
			  "failedaccess/settings/FailedAccessAction": [
				"BlockedOn"
			  ]
			}
			""")
	};

	public IEnumerable<SettingMetadata> GetMetadatas()
	{
		yield return Enabled;
		yield return FailedAccessCount;
		yield return FailedAccessAction;
		yield return BlockedOnSettings;
	}
}
