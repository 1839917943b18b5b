/*
 * Immutable reference to a field by id, along with its data set id.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public sealed record ModelRelationshipField(int Id, int DataSetId);
