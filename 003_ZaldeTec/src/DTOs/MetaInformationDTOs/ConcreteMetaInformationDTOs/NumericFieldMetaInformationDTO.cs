/*
 * Extends base field metadata with optional long minimum and maximum values.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record NumericFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    public long? MinValue { get; set; }
    public long? MaxValue { get; set; }
}
