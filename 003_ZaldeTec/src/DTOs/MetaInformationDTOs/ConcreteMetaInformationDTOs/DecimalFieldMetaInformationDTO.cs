/*
 * Extends base field metadata with optional minimum and maximum decimal values.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record DecimalFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
}
