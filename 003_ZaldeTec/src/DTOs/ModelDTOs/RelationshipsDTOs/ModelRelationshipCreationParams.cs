/*
 * Carries the two field ids, application id and relationship type needed to create a relationship.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public record ModelRelationshipCreationParams(
    int LeftFieldId,
    int RightFieldId,
    int ApplicationId,
    ModelRelationshipType Type)
{
    /// <summary>
    /// Unpacks all four values by position in the same order as the constructor parameters.
    /// </summary>
    public void Deconstruct(out int leftFieldId, out int rightFieldId, out int applicationId, out ModelRelationshipType type)
    {
        leftFieldId = LeftFieldId;
        rightFieldId = RightFieldId;
        applicationId = ApplicationId;
        type = Type;
    }
}
