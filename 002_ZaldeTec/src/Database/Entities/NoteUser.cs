/*
 * Immutable value record pairing a user's id with a name.
 */
namespace ZaldeTec.Database.Entities;

public sealed record NoteUser(string Id, string Name);
