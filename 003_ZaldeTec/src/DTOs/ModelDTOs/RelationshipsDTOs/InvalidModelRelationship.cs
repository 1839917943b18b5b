/*
 * Immutable record naming a relationship by its id and both field ids.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public sealed record InvalidModelRelationship(int Id, int LeftFieldId, int RightFieldId);
