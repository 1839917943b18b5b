/*
 * Extends base field metadata with optional minimum and maximum date-and-time values.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record DateTimeFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    public DateTime? MinValue { get; set; }
    public DateTime? MaxValue { get; set; }
}
