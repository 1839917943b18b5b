namespace ZaldeTec.Audit.SerializationTypes;

internal sealed class LogField
{
	public string FieldName { get; set; }
	public string? FieldValue { get; set; }
}
/// <summary>
/// Реализация поля расширения в формате Common Event Format
/// </summary>
internal sealed class CEFField
{
	/// <summary>
	/// Wraps a named value for the CEF extension.
	/// </summary>
	private LogField field;
	public CEFField(LogField field)
	{
		this.field = field;
	}

	/// <summary>
	/// Ключ
	/// </summary>
	public string Key
	{
		get
		{
			return this.field.FieldName;
		}
	}

	/// <summary>
	/// Нормализованные данные
	/// </summary>
	public string Value
	{
		get
		{
			if (this.field.FieldValue != null)
			{
				return GetNormalizeCEFMessage(this.field.FieldValue);
			}

			// A null value is written as an empty string.
			return string.Empty;
		}
	}


	/// <summary>
	/// Обозначение символов для экранирования общепринятыми символами для подстановки в формат
	/// </summary>
	private static string GetNormalizeCEFMessage(string message)
	{
		// Backslashes are escaped first so the backslashes added for '|', '=' and line breaks are
		// not doubled.
		return message.Replace("\\", "\\\\").Replace("|", "\\|").Replace("=", "\\=").Replace("\r", "\\r").Replace("\n", "\\n");
	}
}
