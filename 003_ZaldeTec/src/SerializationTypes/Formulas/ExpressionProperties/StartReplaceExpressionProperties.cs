/*
 * Value-type record for a Replace string operation holding just Level; equality depends on Level
 * alone because FunctionType is computed.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartReplaceExpressionProperties(int Level) : IStringOperationExpressionProperties
{
    [JsonPropertyName(nameof(Level))]
    public int Level { get; set; } = Level;

    public FunctionType FunctionType => FunctionType.Replace;
    
    /// <summary>
    /// Returns a new struct with the same Level, boxed as the interface.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartReplaceExpressionProperties(Level);
}
