/*
 * Adds a data set id to the table meta information record.
 */
namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

public record ApplicationDataSetsMetaInformationDto : TableMetaInformationDTO
{
    /// <summary>
    /// DataSet id.
    /// </summary>
    public int DataSetId { get; set; }
}
