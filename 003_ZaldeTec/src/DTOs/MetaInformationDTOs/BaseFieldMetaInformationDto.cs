using System.Text.Json.Serialization;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

namespace ZaldeTec.DTOs.MetaInformationDTOs;

/// <summary>
/// Base meta information DTO.
/// </summary>
/// <remarks>
/// Only fields applicable to all data types are onboard.
/// </remarks>
[JsonDerivedType(typeof(NumericFieldMetaInformationDTO))]
[JsonDerivedType(typeof(BooleanFieldMetaInformationDTO))]
[JsonDerivedType(typeof(DecimalFieldMetaInformationDTO))]
[JsonDerivedType(typeof(DateTimeFieldMetaInformationDTO))]
[JsonDerivedType(typeof(DateFieldMetaInformationDTO))]
[JsonDerivedType(typeof(TimeFieldMetaInformationDTO))]
public record BaseFieldMetaInformationDTO
{
    /// <summary>
    /// Field id.
    /// </summary>
    public int FieldId { get; set; }

    /// <summary>
    /// Number of unique values.
    /// </summary>
    public int UniqueValuesCount { get; set; }

    /// <summary>
    /// Number of values.
    /// </summary>
    public int ValuesCount { get; set; }

    /// <summary>
    /// Data density.
    /// </summary>
    public int DataDensity { get; set; }
}
