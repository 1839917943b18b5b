/*
 * Date-expression properties pairing a Level with a date-time kept as a raw string; both are
 * read-only and set by the constructor, and default(ToDateTimeExpressionProperties) leaves
 * DateTime null. Record-struct equality compares both.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct ToDateTimeExpressionProperties : IDateExpressionProperties
{
    public ToDateTimeExpressionProperties(int level, string dateTime)
    {
        Level = level;
        DateTime = dateTime;
    }

    [JsonPropertyName(nameof(Level))]
    public int Level { get; }
    
    [JsonPropertyName(nameof(DateTime))]
    public string DateTime { get; }
    
    public IBaseExpressionProperties DeepCopy() => new ToDateTimeExpressionProperties(Level, DateTime);
}
