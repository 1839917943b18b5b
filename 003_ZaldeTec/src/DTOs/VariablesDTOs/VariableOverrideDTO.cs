/*
 * Mutable record giving a new string value for the variable with a given id.
 */
namespace ZaldeTec.DTOs.VariablesDTOs;

public sealed record VariableOverrideDTO
{
    public int VariableId { get; set; }
    public string Value { get; set; }
}
