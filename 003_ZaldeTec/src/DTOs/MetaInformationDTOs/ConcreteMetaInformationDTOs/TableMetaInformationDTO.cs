/*
 * Summarizes a table by its field count and an optional row count.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record TableMetaInformationDTO
{
    public int FieldsCount { get; set; }
    public long? RowCount { get; set; }
}
