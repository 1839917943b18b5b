/*
 * Turns stored field meta information into DTOs. The single-item extension always yields the base
 * DTO with the four shared statistics. The list method picks a typed DTO for each element, so
 * numeric, boolean, date, date-time, time and decimal fields also carry their minimum and maximum.
 */
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
namespace ZaldeTec.Infrastructure.Mappers;

public static class FieldMetaInformationMapper
{
    /// <summary>
    /// Copies only the shared statistics, so a typed entity such as a numeric one loses its range
    /// here; use the list method when the range is needed.
    /// </summary>
    public static BaseFieldMetaInformationDTO MapToBaseFieldMetaInformation(this  DataSetBaseFieldMetaInformation metaInformation)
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

    /// <summary>
    /// Output order and count follow the input collection, and an empty collection gives an empty
    /// list. A null element falls to the discard arm and then throws NullReferenceException when
    /// its statistics are read.
    /// </summary>
    public static List<BaseFieldMetaInformationDTO> MapToFieldMetaInformationDtos(ICollection<DataSetBaseFieldMetaInformation> metaInformations)
    {
        ArgumentNullException.ThrowIfNull(metaInformations);

        var result = new List<BaseFieldMetaInformationDTO>();
        foreach (var metaInformation in metaInformations)
        {
            // Arms are tested top to bottom and the first match wins, so any subtype not listed
            // here gets a plain base DTO with no range.
            var fieldMetaInformation = metaInformation switch
            {
                NumericFieldMetaInformation numericFieldMetaInformation => new NumericFieldMetaInformationDTO
                {
                    MinValue = numericFieldMetaInformation.MinValue, MaxValue = numericFieldMetaInformation.MaxValue
                },
                BooleanFieldMetaInformation booleanFieldMetaInformation => new BooleanFieldMetaInformationDTO
                {
                    MinValue = booleanFieldMetaInformation.MinValue,
                    MaxValue = booleanFieldMetaInformation.MaxValue
                },
                DateFieldMetaInformation dateFieldMetaInformation => new DateFieldMetaInformationDTO
                {
                    MinValue = dateFieldMetaInformation.MinValue, MaxValue = dateFieldMetaInformation.MaxValue
                },
                DateTimeFieldMetaInformation dateTimeFieldMetaInformation => new DateTimeFieldMetaInformationDTO
                {
                    MinValue = dateTimeFieldMetaInformation.MinValue, MaxValue = dateTimeFieldMetaInformation.MaxValue
                },
                TimeFieldMetaInformation timeFieldMetaInformation => new TimeFieldMetaInformationDTO
                {
                    MinValue = timeFieldMetaInformation.MinValue, MaxValue = timeFieldMetaInformation.MaxValue
                },
                DecimalFieldMetaInformation decimalFieldMetaInformation => new DecimalFieldMetaInformationDTO
                {
                    MinValue = decimalFieldMetaInformation.MinValue, MaxValue = decimalFieldMetaInformation.MaxValue
                },
                _ => new BaseFieldMetaInformationDTO()
            };

            // The shared statistics are set after the switch so that every arm, including the
            // fallback, receives them without repeating the assignments.
            fieldMetaInformation.FieldId = metaInformation.EtlTableFieldId;
            fieldMetaInformation.UniqueValuesCount = metaInformation.UniqueValuesCount;
            fieldMetaInformation.ValuesCount = metaInformation.ValuesCount;
            fieldMetaInformation.DataDensity = metaInformation.DataDensity;

            result.Add(fieldMetaInformation);
        }

        return result;
    }
}
