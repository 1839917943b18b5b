
namespace ZaldeTec.SerializationTypes.UserConnector;

/// <summary>
/// This type is used to serialize <see cref="UserAccountData"/> | <see cref="UserEntry.Attributes"/> and provide attribute metadata
/// </summary>
public sealed class EntryAttribute
{
	/// <summary>
	/// Attribute key
	/// </summary>
	public string Label { get; set; }
	/// <summary>
	/// Attribute value
	/// </summary>
	public string Value { get; set; }
}
