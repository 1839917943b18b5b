/*
 * Copies a table's field count and row count into its DTO, and throws when the table
 * meta-information is null.
 */
using ZaldeTec.Models.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.Infrastructure.Mappers;

public static class TableMetaInformationMapper
{
    public static TableMetaInformationDTO MapToTableMetaInformationDto(
        this DataSetTableMetaInformation dataSetTableMetaInformation)
    {
        ArgumentNullException.ThrowIfNull(dataSetTableMetaInformation);

        return new TableMetaInformationDTO
        {
            FieldsCount = dataSetTableMetaInformation.FieldsCount,
            RowCount = dataSetTableMetaInformation.RowCount,
        };
    }
}
