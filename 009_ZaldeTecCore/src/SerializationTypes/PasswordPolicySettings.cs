/*
 * Describes the password policy settings group: a minimum length, four boolean character-class
 * requirements and a lifetime in days. Bounds and defaults are held as strings rather than
 * numbers. GetMetadatas yields all six entries in declaration order.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record PasswordPolicySettings : ISettingsGroupMetadata
{
	public string Title() => "Настройки политик паролей";

	/// <summary>
	/// Minimum length defaults to 8 with a lower bound of 3, so a value such as 2 falls outside the
	/// declared range.
	/// </summary>
	[JsonPropertyName("RequiredLength")]
	public SettingMetadata RequiredLength { get; init; } = new()
	{
		Type = "number",
		Min = "3",
		Value = "8",
		Key = "passwordpolicy.RequiredLength",
		Title = "Минимальная длина пароля",
		Required = "true"
	};

	[JsonPropertyName("RequireNonAlphanumeric")]
	public SettingMetadata RequireNonAlphanumeric { get; init; } = new()
	{
		Type = "bool",
		Value = "true",
		Key = "passwordpolicy.RequireNonAlphanumeric",
		Title = "Обязательность не буквенно-цифровых символов",
		Required = "true"
	};

	[JsonPropertyName("RequireLowercase")]
	public SettingMetadata RequireLowercase { get; init; } = new()
	{
		Type = "bool",
		Value = "true",
		Key = "passwordpolicy.RequireLowercase",
		Title = "Обязательность букв в нижнем регистре",
		Required = "true"
	};

	[JsonPropertyName("RequireUppercase")]
	public SettingMetadata RequireUppercase { get; init; } = new()
	{
		Type = "bool",
		Value = "true",
		Key = "passwordpolicy.RequireUppercase",
		Title = "Обязательность букв в верхнем регистре",
		Required = "true"
	};

	[JsonPropertyName("RequireDigit")]
	public SettingMetadata RequireDigit { get; init; } = new()
	{
		Type = "bool",
		Value = "true",
		Key = "passwordpolicy.RequireDigit",
		Title = "Обязательность цифр",
		Required = "true"
	};

	/// <summary>
	/// This is the only entry in the group with Required set to null and the only one with an upper
	/// bound. Its range is 0 to 36524, and the default sits at the lower edge, 0.
	/// </summary>
	[JsonPropertyName("PasswordLifetime")]
	public SettingMetadata PasswordLifetime { get; init; } = new()
	{
		Type = "number",
		Min = "0",
		Max = "36524",
		Value = "0",
		Key = "passwordpolicy.PasswordLifetime",
		Title = "Срок жизни пароля, дни",
		Required = null
	};

	public IEnumerable<SettingMetadata> GetMetadatas()
	{
		yield return RequiredLength;
		yield return RequireNonAlphanumeric;
		yield return RequireLowercase;
		yield return RequireUppercase;
		yield return RequireDigit;
		yield return PasswordLifetime;
	}
}
