/*
 * Immutable title and value pair, with optional id and parent title defaulting to null.
 */
namespace ZaldeTec.SerializationTypes;

public sealed record ResourceAttribute(string Title, string Value, string Id = null, string parentTitle = null);
