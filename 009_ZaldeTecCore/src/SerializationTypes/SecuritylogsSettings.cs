/*
 * Describes the security log settings group: retention in days, two size limits in megabytes,
 * notification addresses and an alert threshold. GetMetadatas yields the five entries in
 * declaration order, each a SettingMetadata with string-typed bounds and defaults.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record SecuritylogsSettings : ISettingsGroupMetadata
{
	public string Title() => "Настройки журналов событий";

	[JsonPropertyName("SecurityLogsLifetime")]
	public SettingMetadata SecurityLogsLifetime { get; init; } = new()
	{
		Type = "number",
		Min = "1",
		Value = "30",
		Key = "securitylogs.SecurityLogsLifetime",
		Title = "Срок хранения журналов событий, дни",
		Required = "true"
	};

	/// <summary>
	/// Both size limits share the same range, 0 to 999999, and the same default of 1024.
	/// </summary>
	[JsonPropertyName("MaxTableSize")]
	public SettingMetadata MaxTableSize { get; init; } = new()
	{
		Type = "number",
		Min = "0",
		Max = "999999",
		Value = "1024",
		Key = "securitylogs.MaxTableSize",
		Title = "Максимальный размер таблицы БД, МБ",
		Required = "true"
	};

	[JsonPropertyName("MaxFileCefSize")]
	public SettingMetadata MaxFileCefSize { get; init; } = new()
	{
		Type = "number",
		Min = "0",
		Max = "999999",
		Value = "1024",
		Key = "securitylogs.MaxFileCefSize",
		Title = "Максимальный размер таблицы CEF, МБ",
		Required = "true"
	};

	[JsonPropertyName("Emails")]
	public SettingMetadata Emails { get; init; } = new()
	{
		Type = "emails",
		Value = string.Empty,
		Key = "securitylogs.Emails",
		Title = "Почта для оповещения",
		Required = "true"
	};

	/// <summary>
	/// Per its Hint, the threshold is a percentage of storage size, bounded from 1 to 100. With the
	/// defaults, 85 percent of a 1024 MB limit comes to about 870 MB.
	/// </summary>
	[JsonPropertyName("AlertThreshold")]
	public SettingMetadata AlertThreshold { get; init; } = new()
	{
		Type = "number",
		Min = "1",
		Max = "100",
		Value = "85",
		Key = "securitylogs.AlertThreshold",
		Title = "Порог для оповещения",
		Required = "true",
		Hint =
			"% от размера хранилища. При достижении этой отметки на указанную почту отправляется уведомление о скором переполнении."
	};

	public IEnumerable<SettingMetadata> GetMetadatas()
	{
		yield return SecurityLogsLifetime;
		yield return MaxTableSize;
		yield return MaxFileCefSize;
		yield return Emails;
		yield return AlertThreshold;
	}
}
