/*
 * Extends base field metadata with optional minimum and maximum date-only values.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record DateFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    public DateOnly? MinValue { get; set; }
    public DateOnly? MaxValue { get; set; }
}
