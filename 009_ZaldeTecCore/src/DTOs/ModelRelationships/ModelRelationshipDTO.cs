/*
 * Immutable pair of linked fields, each with its data set, plus a relationship type.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.DTOs.ModelRelationships;

public readonly record struct ModelRelationshipDTO(int Id, int LeftFieldId, int RightFieldId,
	int LeftFieldDataSetId, int RightFieldDataSetId, ModelRelationshipType ModelRelationshipType);
