/*
 * Holds a non-total concat expression's settings plus a sort type and a dataset field used as sort
 * weight, on top of the level, alias, aggregate, id, entity fields and delimiter kept by the
 * concat base. Both extra values are fixed in the constructor and read through
 * ISortWeightExpressionProperties. PrintMembers, GetHashCode and Equals start from the base result
 * and then add these two values, so a new field has to be added to each of them and to DeepCopy to
 * keep copies, text and equality in step.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record ConcatSortWeightSimpleExpressionProperties : ConcatSimpleExpressionPropertiesBase, ISortWeightExpressionProperties
{
    private readonly ConfigSortType sortType;
    private readonly DataSetFieldDTO dataSetSortWeightField;

    /// <inheritdoc />
    public ConcatSortWeightSimpleExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, ConfigSortType sortType, DataSetFieldDTO dataSetSortWeightField, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        this.sortType = sortType;
        this.dataSetSortWeightField = dataSetSortWeightField;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Rebuilds through the constructor from the current values; the weight field is passed on
        // as it is, so this method creates no new field object.
        return new ConcatSortWeightSimpleExpressionProperties(Level, AliasExpression, AggregateExpression, UId, SortType, DataSetSortWeightField, EntityFields, Delimiter);
    }

    #endregion

    #region "ISortWeightExpressionProperties"

    /// <inheritdoc />
    public ConfigSortType SortType => sortType;

    /// <inheritdoc />
    public DataSetFieldDTO DataSetSortWeightField => dataSetSortWeightField;

    #endregion

    #region "object override"

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ConcatSortWeightSimpleExpressionProperties");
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
        // The comma is written only when the base printed members, so the text never starts with a
        // stray separator; DataSetSortWeightField.ToString() throws NullReferenceException when
        // the field is null.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("SortType = ");
        builder.Append(SortType.ToString());
        builder.Append(", DataSetSortWeightField = ");
        builder.Append(DataSetSortWeightField.ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Multiplies the running hash by -1521134295 before adding each value's hash, wrapping on
        // overflow in the default unchecked context; with base hash 0, a sort-type hash of 3 and a
        // null field (hash 0) the result is 3 × -1521134295 wrapped, -268435589.
        return (((base.GetHashCode() * -1521134295) + EqualityComparer<ConfigSortType>.Default.GetHashCode(sortType)) * -1521134295) + EqualityComparer<DataSetFieldDTO?>.Default.GetHashCode(dataSetSortWeightField);
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(ConcatSortWeightSimpleExpressionProperties? other)
    {
        // The local fields are read only after the base comparison succeeds; record Equals(object)
        // and == go through this method.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<ConfigSortType>.Default.Equals(sortType, other.sortType) && EqualityComparer<DataSetFieldDTO?>.Default.Equals(dataSetSortWeightField, other.dataSetSortWeightField));
    }
    #endregion
}
