/*
 * Returns an override's Id and Value, which init-only setters fix once the object is created.
 */
namespace ZaldeTec.ViewModels.Variable;

public sealed class VariableOverrideResponse
{
    public int Id { get; init; }
    public string Value { get; init; }
}
