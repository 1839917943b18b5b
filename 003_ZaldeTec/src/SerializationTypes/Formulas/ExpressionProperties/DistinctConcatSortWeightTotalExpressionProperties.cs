/*
 * Holds the settings of a distinct total concat expression that is also sort-weighted: the concat
 * base values plus a replaceable grouping list (ITotalExpression) and a fixed sort type and weight
 * field (ISortWeightExpressionProperties), with IDistinctExpression declared alongside. DeepCopy
 * gives the copy its own grouping list, while PrintMembers, GetHashCode and Equals extend the base
 * result with the grouping list, sort type and weight field in that order, so a new member has to
 * be added to all of them.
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

public sealed record DistinctConcatSortWeightTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase, ITotalExpression, ISortWeightExpressionProperties, IDistinctExpression
{
    private readonly ConfigSortType sortType;
    private readonly DataSetFieldDTO dataSetSortWeightField;

    /// <inheritdoc />
    public DistinctConcatSortWeightTotalExpressionProperties(
        int level,
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        List<KeyValuePair<int, string>> totalGrouping,
        ConfigSortType sortType,
        DataSetFieldDTO dataSetSortWeightField,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter
    )
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // The list reference is stored as given, so later changes the caller makes to it show
        // here; note the sort type comes before the weight field, opposite to
        // ConcatSortWeightTotalExpressionProperties.
        TotalGrouping = totalGrouping;
        this.sortType = sortType;
        this.dataSetSortWeightField = dataSetSortWeightField;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Only the grouping list is duplicated; a null TotalGrouping makes the List constructor
        // throw ArgumentNullException.
        return new DistinctConcatSortWeightTotalExpressionProperties(Level, AliasExpression, AggregateExpression, UId, new List<KeyValuePair<int, string>>(TotalGrouping), SortType,
            DataSetSortWeightField, EntityFields, Delimiter);
    }

    #endregion

    #region "ITotalExpression"

    /// <inheritdoc />
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; }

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
        stringBuilder.Append("DistinctConcatSortWeightTotalExpressionProperties");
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
        // Writes List<T>.ToString(), the type name, rather than the pairs; the weight field's
        // ToString below throws when the field is null.
        builder.Append(TotalGrouping);
        builder.Append(", SortType = ");
        builder.Append(SortType.ToString());
        builder.Append(", DataSetSortWeightField = ");
        builder.Append(DataSetSortWeightField.ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Each step multiplies by -1521134295 and adds the next hash, wrapping in the default
        // unchecked context; the list hashes by reference and a null weight field adds 0, so if
        // every other term is 0 a weight-field hash of 7 yields 7.
        return (((((base.GetHashCode() * -1521134295) + EqualityComparer<List<KeyValuePair<int, string>>>.Default.GetHashCode(TotalGrouping)) * -1521134295) + EqualityComparer<ConfigSortType>.Default.GetHashCode(sortType)) * -1521134295) + EqualityComparer<DataSetFieldDTO?>.Default.GetHashCode(dataSetSortWeightField);
    }

    /// <inheritdoc />
    public bool Equals(DistinctConcatSortWeightTotalExpressionProperties? other)
    {
        // The grouping list must be the same instance, so an instance built by DeepCopy never
        // equals its source; the local fields are read only after base.Equals succeeds.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<List<KeyValuePair<int, string>>>.Default.Equals(TotalGrouping, other.TotalGrouping) && EqualityComparer<ConfigSortType>.Default.Equals(sortType, other.sortType) &&
            EqualityComparer<DataSetFieldDTO?>.Default.Equals(dataSetSortWeightField, other.dataSetSortWeightField));
    }

    #endregion
}
