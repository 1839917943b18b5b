/*
 * Converts data set field meta-information entities into DTOs. The single-item extension produces
 * only the base DTO with counts and density. The list method chooses a typed DTO by each entity's
 * runtime type so that minimum and maximum values are kept, then fills the shared fields on every
 * item. An empty input gives an empty list.
 */
using ZaldeTec.Models.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.Infrastructure.Mappers;

public static class FieldMetaInformationMapper
{
    public static BaseFieldMetaInformationDTO MapToBaseFieldMetaInformation(
        this DataSetBaseFieldMetaInformation metaInformation)
    {
        ArgumentNullException.ThrowIfNull(metaInformation);
        
        return new BaseFieldMetaInformationDTO
        {
            DataDensity = metaInformation.DataDensity,
            FieldId = metaInformation.EtlTableFieldId,
            UniqueValuesCount = metaInformation.UniqueValuesCount,
            ValuesCount = metaInformation.ValuesCount
        };
    }
    
    public static List<BaseFieldMetaInformationDTO> MapToFieldMetaInformationDtos(
        ICollection<DataSetBaseFieldMetaInformation> metaInformations)
    {
        ArgumentNullException.ThrowIfNull(metaInformations);

        var result = new List<BaseFieldMetaInformationDTO>();
        
        foreach (var info in metaInformations)
        {
            // Type patterns are tried from top to bottom and the first match wins. An entity of
            // any other type still yields a base DTO, but without minimum or maximum values.
            var fieldMetaInformation = info switch
            {
                NumericFieldMetaInformation concreteInfo => new NumericFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue,
                },
                BooleanFieldMetaInformation concreteInfo => new BooleanFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue,
                },
                DateFieldMetaInformation concreteInfo => new DateFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue
                },
                DateTimeFieldMetaInformation concreteInfo => new DateTimeFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue
                },
                TimeFieldMetaInformation concreteInfo => new TimeFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue
                },
                DecimalFieldMetaInformation concreteInfo => new DecimalFieldMetaInformationDTO
                {
                    MinValue = concreteInfo.MinValue,
                    MaxValue = concreteInfo.MaxValue
                },
                _ => new BaseFieldMetaInformationDTO()
            };
            
            // Shared fields are assigned after the switch so every branch, including the fallback,
            // gets the same id, counts and density. The entity's EtlTableFieldId becomes the DTO's
            // FieldId.
            fieldMetaInformation.FieldId = info.EtlTableFieldId;
            fieldMetaInformation.UniqueValuesCount = info.UniqueValuesCount;
            fieldMetaInformation.ValuesCount = info.ValuesCount;
            fieldMetaInformation.DataDensity = info.DataDensity;
            
            result.Add(fieldMetaInformation);
        }

        return result;
    }
}
