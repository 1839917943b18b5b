/*
 * Builds one Common Event Format line for a security audit entry. The constructor stores the
 * header values and turns each non-empty result or object value into a label/value pair. Message
 * then lays out the pipe-separated header followed by the key=value extension, and CEFMessage puts
 * a timestamp-and-host prefix in front of it. Header values and extension values are escaped by
 * different rules. The supplied CEFField values arrive already escaped by that field type.
 */
namespace ZaldeTec.Audit.SerializationTypes;
/// <summary>
/// Тип, предоставляющий функциональность для представления сообщений в формате Common Event Format
/// </summary>
internal sealed class CEFParser
{
	public const string VENDOR = "EVVIVIO Robotics";
	public const string PRODUCT = "ZALDETEC";
	private string Version { get; set; }
	private string Host { get; set; }
	private string Vendor { get; set; }
	private string Product { get; set; }
	private string SignatureID { get; set; }
	private string OperationResult { get; set; }
	private string Text { get; set; }
	private int Severity { get; set; }
	private string UserName { get; set; }
	public string OperationObject { get; set; }
	public string OperationObjectName { get; set; }
	public string OperationObjectAddress { get; set; }
	private string SourceIp { get; set; }
	private List<CEFField> Fields { get; set; }
	private List<(string, string)> AdditionalParams { get; set; }


	public CEFParser(string version, string host, string vendor, string product, string actionName, string operationResult, string text, int importanceLevel, string username, 
		string operationObject, string operationObjectName, string operationObjectAddress, string sourceIp, List<CEFField> fields)
	{
		Version = version;
		Host = host;
		Vendor = vendor;
		Product = product;
		SignatureID = actionName;
		OperationResult = operationResult;
		Text = text;
		Severity = importanceLevel;
		UserName = username;
		OperationObject = operationObject;
		OperationObjectName = operationObjectName;
		OperationObjectAddress = operationObjectAddress;
		SourceIp = sourceIp;
		Fields = fields;
		AdditionalParams = new();

		// Null and empty values are skipped, so only present values take a custom-string slot.
		if(!string.IsNullOrEmpty(OperationResult))
		{
			AdditionalParams.Add(("Result", OperationResult));
		}

		if(!string.IsNullOrEmpty(OperationObject))
		{
			AdditionalParams.Add(("Object", OperationObject));
		}
		if (!string.IsNullOrEmpty(OperationObjectName))
		{
			AdditionalParams.Add(("ObjectName", OperationObjectName));
		}
		if (!string.IsNullOrEmpty(OperationObjectAddress))
		{
			AdditionalParams.Add(("ObjectAddress", OperationObjectAddress));
		}

	}

	/// <summary>
	/// Заголовок сообщения
	/// </summary>
	public string Header
	{
		get
		{
			// This is computed again on every read, in local time with an English month name. For
			// example, it gives "Mar 05 14:03:09 myhost".
			string time = DateTime.Now.ToString("MMM dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"));
			return string.Format("{0} {1}", time, Host);
		}
	}


	/// <summary>
	/// Непосредственно текст сообщения
	/// </summary>
	public string Message
	{
		get
		{
			// A null header value concatenates as empty text. Severity is the numeric importance
			// level exactly as it was passed in.
			string message = "CEF:0|" + EscapeHeaderValue(Vendor) + "|" + EscapeHeaderValue(Product) + "|" + EscapeHeaderValue(Version) + "|" + EscapeHeaderValue(SignatureID) + "|" + EscapeHeaderValue(Text) + "|" + Severity.ToString() + "|" + "src=" + EscapeExtensionValue(SourceIp) + " suser=" + EscapeExtensionValue(UserName);

			// Slots are numbered over the stored pairs only. With Result empty and Object set,
			// Object is emitted as cs1Label=Object cs1=..., not as cs2.
			int counter = 1;
			foreach (var pair in this.AdditionalParams)
			{
				message += $" cs{counter}Label={pair.Item1} cs{counter}={EscapeExtensionValue(pair.Item2)}";
				counter++;
			}
			// Field values are already escaped by CEFField, so they are appended unchanged.
			foreach (CEFField @field in Fields)
			{
				if (@field.Value != null)
				{
					message += " " + @field.Key + "=" + @field.Value;
				}
			}
			message += System.Environment.NewLine;
			return message;
		}
	}

	public string CEFMessage
	{
		get
		{
			return Header + " " + Message;
		}
	}

	private static string? EscapeHeaderValue(string? value)
	{
		// The backslash is doubled first, so the backslashes added before pipes are not doubled
		// again. For example, a|b becomes a\|b, and line breaks become spaces.
		return value?.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
	}

	private static string? EscapeExtensionValue(string? value)
	{
		// Extension values escape = instead of |, and line breaks become the literal \r and \n.
		// For example, x=1 becomes x\=1.
		return value?.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\r", "\\r").Replace("\n", "\\n");
	}



}
