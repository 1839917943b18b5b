using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Enums.GardeBex;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Выражение агрегации со знаком-разделителем
/// </summary>
public abstract record ConcatSimpleExpressionPropertiesBase : SimpleExpressionPropertiesBase, IDelimiter
{
    /// <summary>
    /// Always passes false and Concat (STRING_AGG) to the base, so every derived record aggregates with
    /// Concat; a null aggregateExpression reaches the base as default.
    /// </summary>
    protected ConcatSimpleExpressionPropertiesBase(
        int level,
        string aliasExpression,
        AggregateExpression? aggregateExpression,
        ulong uId,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter
    ) : base(level, aliasExpression, false, entityFields, aggregateExpression ?? default, uId, AggregateFunctionType.Concat
        )
    {
        // Assigned after the base constructor returns, so anything the base constructor reads
        // through this instance still sees Delimiter as null.
        Delimiter = delimiter;
    }

    /// <summary>
    /// Разделитель (знак)
    /// </summary>
    public string Delimiter { get; set; }
}
/// <summary>
/// Выражение агрегации со знаком-разделителем
/// </summary>
public sealed record ConcatSimpleExpressionProperties : ConcatSimpleExpressionPropertiesBase
{
    /// <summary>
    /// Declares aggregateExpression non-nullable, unlike the base constructor.
    /// </summary>
    public ConcatSimpleExpressionProperties(
        int level,
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter
    ) : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
    }

    # region Реализация интерфейса ICloneable

    /// <summary>
    /// Создает копию текущего объекта
    /// </summary>
    /// <returns>Новый объект, копия текущего объекта</returns>
    public override IBaseExpressionProperties DeepCopy() => new ConcatSimpleExpressionProperties(Level, AliasExpression, AggregateExpression, UId, EntityFields, Delimiter);

    # endregion Реализация интерфейса ICloneable
}
