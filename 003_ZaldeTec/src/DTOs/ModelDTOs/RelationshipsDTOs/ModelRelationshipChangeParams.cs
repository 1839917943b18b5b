/*
 * Holds the replacement left field id, right field id and type used to change a relationship.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public record ModelRelationshipChangeParams(int NewLeftFieldId, int NewRightFieldId, ModelRelationshipType NewType)
{
    /// <summary>
    /// Unpacks the values in the primary constructor's order, so `var (left, right, type) = p;`
    /// works.
    /// </summary>
    public void Deconstruct(out int newLeftFieldId, out int newRightFieldId, out ModelRelationshipType newType)
    {
        newLeftFieldId = NewLeftFieldId;
        newRightFieldId = NewRightFieldId;
        newType = NewType;
    }
}
