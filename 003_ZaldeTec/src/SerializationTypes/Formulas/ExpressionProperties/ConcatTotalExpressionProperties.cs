/*
 * Holds a total concat expression's settings: the concat base values plus a replaceable grouping
 * list of int/string pairs exposed through ITotalExpression. DeepCopy gives the copy its own list,
 * and PrintMembers, GetHashCode and Equals extend the base result with that list.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using System;
using System.Collections.Generic;
using System.Text;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record ConcatTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase, ITotalExpression
{
    public ConcatTotalExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        TotalGrouping = totalGrouping;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Only the grouping list is duplicated here; a null TotalGrouping makes the List
        // constructor throw ArgumentNullException.
        return new ConcatTotalExpressionProperties(Level, AliasExpression, AggregateExpression, UId, new List<KeyValuePair<int, string>>(TotalGrouping), EntityFields, Delimiter);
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
        stringBuilder.Append("ConcatTotalExpressionProperties");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("TotalGrouping = ");
        // Append(object) writes List<T>.ToString(), the type name, so the pairs themselves do not
        // appear in the text.
        builder.Append(TotalGrouping);
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The list hashes by reference; with base hash 0 the result is just the list's hash, and
        // with base hash 1 and a null list it is -1521134295.
        return (base.GetHashCode() * -1521134295) + EqualityComparer<List<KeyValuePair<int, string>>>.Default.GetHashCode(TotalGrouping);
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(ConcatTotalExpressionProperties? other)
    {
        // Equality needs the very same list instance, so a result of DeepCopy does not equal its
        // source.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<List<KeyValuePair<int, string>>>.Default.Equals(TotalGrouping, other.TotalGrouping));
    }

    #endregion
}
