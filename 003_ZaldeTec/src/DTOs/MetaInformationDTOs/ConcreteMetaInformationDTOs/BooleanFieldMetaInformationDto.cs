namespace ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;

/// <summary>
/// Registered on the base via JsonDerivedType, so these bounds serialize through base-typed
/// references.
/// </summary>
public record BooleanFieldMetaInformationDTO : BaseFieldMetaInformationDTO
{
    /// <summary>
    /// Min value.
    /// </summary>
    public bool? MinValue { get; set; }

    /// <summary>
    /// Max value.
    /// </summary>
    public bool? MaxValue { get; set; }
}
