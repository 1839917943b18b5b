/*
 * Holds a total concat expression's settings: besides the concat base values it keeps a grouping
 * list of int/string pairs through ITotalExpression, and a sort type and weight field through
 * ISortWeightExpressionProperties. The sort values are fixed at construction, while TotalGrouping
 * stays replaceable through its public setter. DeepCopy gives the copy its own grouping list, and
 * PrintMembers, GetHashCode and Equals extend the base result with the grouping list, sort type
 * and weight field in that order.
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

public sealed record ConcatSortWeightTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase, ITotalExpression, ISortWeightExpressionProperties
{
    private readonly ConfigSortType sortType;
    private readonly DataSetFieldDTO dataSetSortWeightField;

    /// <summary>
    /// Takes the weight field before the sort type, the reverse of the distinct total variant;
    /// their different types reject a swapped call at compile time.
    /// </summary>
    public ConcatSortWeightTotalExpressionProperties(int level, string aliasExpression, AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping, DataSetFieldDTO dataSetSortWeight, ConfigSortType sortType, IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        TotalGrouping = totalGrouping;
        dataSetSortWeightField = dataSetSortWeight;
        this.sortType = sortType;
    }

    #region "IExpressionProperties"

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // Copies TotalGrouping into a new list, so adding or removing pairs on the copy leaves the
        // source alone; a null TotalGrouping makes the List constructor throw
        // ArgumentNullException.
        return new ConcatSortWeightTotalExpressionProperties(Level, AliasExpression, AggregateExpression, UId, new List<KeyValuePair<int, string>>(TotalGrouping), DataSetSortWeightField, SortType, EntityFields, Delimiter);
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
        stringBuilder.Append("ConcatSortWeightTotalExpressionProperties");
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
        // Append(object) writes the list's ToString result, which for List<T> is its type name
        // rather than the pairs.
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
        return (((((base.GetHashCode() * -1521134295) + EqualityComparer<List<KeyValuePair<int, string>>>.Default.GetHashCode(TotalGrouping)) * -1521134295) + EqualityComparer<ConfigSortType>.Default.GetHashCode(sortType)) * -1521134295) + EqualityComparer<DataSetFieldDTO?>.Default.GetHashCode(dataSetSortWeightField);
    }

    #endregion

    #region "IEquatable"

    /// <inheritdoc />
    public bool Equals(ConcatSortWeightTotalExpressionProperties? other)
    {
        // Because the list compares by reference, a DeepCopy result, holding a new list, never
        // equals its source; the local fields are read only after the base comparison succeeds.
        return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<List<KeyValuePair<int, string>>>.Default.Equals(TotalGrouping, other.TotalGrouping) && EqualityComparer<ConfigSortType>.Default.Equals(sortType, other.sortType) && EqualityComparer<DataSetFieldDTO?>.Default.Equals(dataSetSortWeightField, other.dataSetSortWeightField));
    }

    #endregion
}
