/*
 * Holds the settings of a distinct, non-total concat expression that is sort-weighted: the concat
 * base values plus a sort type and weight field fixed at construction and read through
 * ISortWeightExpressionProperties, with IDistinctExpression declared alongside. DeepCopy rebuilds
 * through the constructor, while PrintMembers, GetHashCode and Equals extend the base result with
 * the sort type and then the weight field.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctSortWeightConcatSimpleExpressionProperties : ConcatSimpleExpressionPropertiesBase, ISortWeightExpressionProperties, IDistinctExpression
{
    private readonly ConfigSortType sortType;
    private readonly DataSetFieldDTO dataSetSortWeightField;

    /// <inheritdoc />
    public DistinctSortWeightConcatSimpleExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, ConfigSortType sortType, DataSetFieldDTO dataSetSortWeightField, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        this.sortType = sortType;
        this.dataSetSortWeightField = dataSetSortWeightField;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Passes the weight field on as it is, so this method creates no new field object; the
        // arguments follow the constructor's order of sort type, then field.
        return new DistinctSortWeightConcatSimpleExpressionProperties(Level, AliasExpression, AggregateExpression, UId, SortType, DataSetSortWeightField, EntityFields, Delimiter);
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
        stringBuilder.Append("DistinctSortWeightConcatSimpleExpressionProperties");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true here, so the space before the closing brace is always
        // written.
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
        // The comma is written only when the base printed members; the weight field's ToString
        // throws NullReferenceException when the field is null.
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
        // Multiplies by -1521134295 before each added hash, wrapping in the default unchecked
        // context; with base hash 0, a sort-type hash of 3 and a null field the result is
        // -268435589.
        return (((base.GetHashCode() * -1521134295) + EqualityComparer<ConfigSortType>.Default.GetHashCode(sortType)) * -1521134295) + EqualityComparer<DataSetFieldDTO?>.Default.GetHashCode(dataSetSortWeightField);
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(DistinctSortWeightConcatSimpleExpressionProperties? other)
    {
        // The local fields are read only after the base comparison succeeds; record Equals(object)
        // and == go through this method.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<ConfigSortType>.Default.Equals(sortType, other.sortType) && EqualityComparer<DataSetFieldDTO?>.Default.Equals(dataSetSortWeightField, other.dataSetSortWeightField));
    }

    #endregion
}
