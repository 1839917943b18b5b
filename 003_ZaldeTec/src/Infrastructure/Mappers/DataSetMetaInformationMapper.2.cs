/*
 * Builds the storable meta-information DTO for a data set. The table part is mapped only when
 * present and is left null otherwise. The field list is handled by FieldMetaInformationMapper,
 * which throws if the field collection is null.
 */
using ZaldeTec.Models.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.Infrastructure.Mappers;

public static class DataSetMetaInformationMapper
{
    public static DataSetMetaInformationDTO MapToStorableDataSetMetaInformationDto(this DataSetMetaInformation dataSetMetaInformation)
    {
        ArgumentNullException.ThrowIfNull(dataSetMetaInformation);

        return new DataSetMetaInformationDTO
        {
            Table = dataSetMetaInformation.DataSetTableMetaInformation?
                .MapToTableMetaInformationDto(),
            Fields = FieldMetaInformationMapper
                .MapToFieldMetaInformationDtos(dataSetMetaInformation.DataSetFieldMetaInformations)
        };
    }
}
