/*
 * Immutable relationship joining two fields, each with its data set, within one application.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public sealed record ModelRelationship(
    int Id,
    ModelRelationshipField LeftField,
    ModelRelationshipField RightField,
    int ApplicationId,
    ModelRelationshipType Type);
