/*
 * Pairs table summary metadata with per-field metadata; both required properties must be set on
 * creation.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record DataSetMetaInformationDTO
{
    public required TableMetaInformationDTO Table { get; set; }
    public required ICollection<BaseFieldMetaInformationDTO> Fields { get; set; }
}
