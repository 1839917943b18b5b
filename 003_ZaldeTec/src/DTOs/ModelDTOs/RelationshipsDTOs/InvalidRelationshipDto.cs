/*
 * Mutable class carrying only a relationship id, which is set on construction.
 */
namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

public sealed class InvalidRelationshipDTO
{
    public int Id { get; set; }

    public InvalidRelationshipDTO(int id)
    {
        Id = id;
    }
}
