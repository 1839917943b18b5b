
namespace ZaldeTec.SerializationTypes.UserConnector;

/// <summary>
/// THis type is used to serialize <see cref="UserAccountData"/> | <see cref="UserEntry.Attributes"/> and provide attributes metadata
/// </summary>
public sealed class EntryAttributes
{
	/// <summary>
	/// Serialized as the list of label and value pairs.
	/// </summary>
	public IEnumerable<EntryAttribute> Data { get; set; }
}
