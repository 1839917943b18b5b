using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StringOperationExpressionProperties(
    int Level,
    string? Expression = default
) : IStringOperationExpressionProperties
{
    public int Level { get; } = Level;

    public string? Expression { get; set; } = Expression;

    /// <summary>
    /// Unlike the Start* string functions, this generic string operation carries no fixed function,
    /// so the function type is held as data.
    /// </summary>
    public FunctionType FunctionType { get; init; }

    /// <summary>
    /// The struct copy is independent, and strings are immutable, so sharing Expression suffices.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => this with { Expression = Expression };
}
