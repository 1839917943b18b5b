/*
 * Immutable pairing of a numeric id with a name, compared by value.
 */
namespace ZaldeTec.SerializationTypes;

public sealed record SecurityAuditRecordType(int Id, string Name);
