/*
 * Value-type record for a Capitalize string operation that carries only Level; FunctionType is
 * fixed, so two values are equal exactly when their Level matches.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartCapitalizeExpressionProperties(int Level) : IStringOperationExpressionProperties
{
    [JsonPropertyName(nameof(Level))]
    public int Level { get; set; } = Level;

    public FunctionType FunctionType => FunctionType.Capitalize;
    
    /// <summary>
    /// Returns a new struct boxed behind the interface.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartCapitalizeExpressionProperties(Level);
}
