/*
 * Gives a column's required alias, its unique-value count and its longest value length.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public sealed record LowCardinalityMetaInformationDTO
{
    public required string ColumnAlias { get; set; }
    public int UniqValuesCount { get; set; }
    public int MaxLengthValue { get; set; }
}
