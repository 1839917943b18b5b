/*
 * Builds the DTO for a stored data set's meta information from two parts: the table summary, which
 * TableMetaInformationMapper converts, and the per-field list, which FieldMetaInformationMapper
 * converts.
 */
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
namespace ZaldeTec.Infrastructure.Mappers;

public static class DataSetMetaInformationMapper
{
    public static DataSetMetaInformationDTO MapToStorableDataSetMetaInformationDto(this DataSetMetaInformation dataSetMetaInformation)
    {
        ArgumentNullException.ThrowIfNull(dataSetMetaInformation);

        // A missing table summary leaves Table null, while a null field collection makes the field
        // mapper throw.
        return new DataSetMetaInformationDTO
        {
            Table = dataSetMetaInformation.DataSetTableMetaInformation?.MapToTableMetaInformationDto(),
            Fields = FieldMetaInformationMapper.MapToFieldMetaInformationDtos(dataSetMetaInformation.DataSetFieldMetaInformations)
        };
    }
}
