/*
 * Holds the settings of a distinct total concat expression: the concat base values plus a
 * replaceable grouping list exposed through ITotalExpression, with IDistinctExpression declared
 * alongside. DeepCopy gives the copy its own list, and PrintMembers, GetHashCode and Equals add
 * that list to the base result.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using System;
using System.Collections.Generic;
using System.Text;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctConcatTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase, ITotalExpression, IDistinctExpression
{
    public DistinctConcatTotalExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        TotalGrouping = totalGrouping;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Only the grouping list is duplicated; a null TotalGrouping makes the List constructor
        // throw ArgumentNullException.
        return new DistinctConcatTotalExpressionProperties(Level, AliasExpression, AggregateExpression, UId, new List<KeyValuePair<int, string>>(TotalGrouping), EntityFields, Delimiter);
    }

    #endregion

    #region "ITotalExpression"

    /// <inheritdoc />
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; }

    #endregion

    #region "object override"

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("DistinctConcatTotalExpressionProperties");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Always returns true, so ToString always writes the space before the closing brace.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("TotalGrouping = ");
        // Append(object) writes List<T>.ToString(), the type name, not the pairs.
        builder.Append(TotalGrouping);
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The list adds its reference-based hash after the base hash is multiplied by -1521134295.
        return (base.GetHashCode() * -1521134295) + EqualityComparer<List<KeyValuePair<int, string>>>.Default.GetHashCode(TotalGrouping);
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(DistinctConcatTotalExpressionProperties? other)
    {
        // Equality requires the same list instance, so a DeepCopy result never equals its source.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<List<KeyValuePair<int, string>>>.Default.Equals(TotalGrouping, other.TotalGrouping));
    }

    #endregion
}
