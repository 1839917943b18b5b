namespace ZaldeTec.Core.Enums.Attributes.Formulas.Functions;

/// <summary>
/// Marks the group an expression-properties type of the formula model belongs to.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
public sealed class PixGroupAttribute(PixGroupPropertyEnum group) : Attribute
{
    public PixGroupPropertyEnum Group { get; } = group;
}

/// <summary>
/// Groups of expression-properties types.
/// </summary>
public enum PixGroupPropertyEnum
{
    AggregateFormula,
    DivisionExpression,
    NullExpression,
    NumberExpression
}
