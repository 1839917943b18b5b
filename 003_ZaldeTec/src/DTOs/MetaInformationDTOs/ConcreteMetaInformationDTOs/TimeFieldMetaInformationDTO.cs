/*
 * Extends base field metadata with optional minimum and maximum time-of-day values.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record TimeFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    public TimeOnly? MinValue { get; set; }
    public TimeOnly? MaxValue { get; set; }
}
