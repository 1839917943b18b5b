/*
 * Holds a distinct concat expression's settings, differing from the concat base only in its type
 * name and the IDistinctExpression interface it declares; it keeps no state of its own. Copying,
 * printing, hashing and equality all come straight from the base values.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using System;
using System.Collections.Generic;
using System.Text;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctConcatSimpleExpressionProperties : ConcatSimpleExpressionPropertiesBase, IDistinctExpression
{
    /// <inheritdoc />
    public DistinctConcatSimpleExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId,entityFields, delimiter)
    {
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Rebuilds from the base values, so the copy keeps this distinct type rather than a plain
        // concat one.
        return new DistinctConcatSimpleExpressionProperties(Level, AliasExpression, AggregateExpression, UId, EntityFields, Delimiter);
    }

    #endregion

    #region "object override"

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("DistinctConcatSimpleExpressionProperties");
        stringBuilder.Append(" { ");
        // Unlike the sibling types, PrintMembers here returns the base result, so the space before
        // the closing brace appears only when the base printed members.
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
        return base.PrintMembers(builder);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(DistinctConcatSimpleExpressionProperties? other)
    {
        // With no local fields, two instances are equal exactly when the base comparison says so.
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    #endregion
}
