/*
 * Copies a table's field and row counts into its DTO. DataSetMetaInformationMapper calls it only
 * when a table summary exists, and a direct call with null throws ArgumentNullException.
 */
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
namespace ZaldeTec.Infrastructure.Mappers;

public static class TableMetaInformationMapper
{
    public static TableMetaInformationDTO MapToTableMetaInformationDto(this DataSetTableMetaInformation dataSetTableMetaInformation)
    {
        ArgumentNullException.ThrowIfNull(dataSetTableMetaInformation);

        return new TableMetaInformationDTO
        {
            FieldsCount = dataSetTableMetaInformation.FieldsCount,
            RowCount = dataSetTableMetaInformation.RowCount
        };
    }
}
