using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
///     Represents expression properties for concatenation expressions with sort weight and supports set analysis and total
///     calculations.
/// </summary>
public sealed record ConcatSortWeightSetAnalysisAndTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase,
    ISetAnalysisExpression, ITotalExpression, ISortWeightExpressionProperties
{
    /// <summary>
    ///     Creates the expression properties.
    /// </summary>
    /// <param name="level">Expression level in the hierarchy.</param>
    /// <param name="aliasExpression">Optional alias expression.</param>
    /// <param name="aggregateExpression">Aggregation type for the expression.</param>
    /// <param name="uId">Unique identifier of the expression.</param>
    /// <param name="totalGrouping">Grouping level for point totals.</param>
    /// <param name="blockedFilters">Filters to be blocked during calculation.</param>
    /// <param name="identifier">Identifier of the set analysis.</param>
    /// <param name="expressionFilters">Filters applied to the expression.</param>
    /// <param name="sortType">Sort type to be applied on the expression.</param>
    /// <param name="dataSetSortWeightField">The type of the sort weight db field that will be applied on the expression.</param>
    /// <param name="entityFields">The list of entity fields</param>
    /// <param name="delimiter">The delimeter of the concatenated fields</param>
    public ConcatSortWeightSetAnalysisAndTotalExpressionProperties(int level, string aliasExpression,
        AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping,
        List<int> blockedFilters, Identifiers identifier, List<List<DataConfigItem>> expressionFilters,
        ConfigSortType sortType, DataSetFieldDTO dataSetSortWeightField, IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // The list arguments are stored by reference with no copy, so the caller and this record
        // see the same lists.
        TotalGrouping = totalGrouping;
        BlockedFilters = blockedFilters;
        Identifier = identifier;
        ExpressionFilters = expressionFilters;
        // SortType and DataSetSortWeightField have no setters, so this constructor is the only
        // place they get values. DeepCopy therefore has to pass them through explicitly.
        SortType = sortType;
        DataSetSortWeightField = dataSetSortWeightField;
    }

    /// <summary>
    ///     The filters to apply on the expression.
    /// </summary>
    public List<List<DataConfigItem>> ExpressionFilters { get; set; }

    /// <summary>
    ///     The filters to block on the expression.
    /// </summary>
    public List<int> BlockedFilters { get; set; }

    /// <summary>
    ///     The identifiers (filter fields) of the expression.
    /// </summary>
    public Identifiers Identifier { get; set; }

    /// <summary>
    ///     The grouping level for point totals.
    /// </summary>
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; }

    /// <inheritdoc />
    public ConfigSortType SortType { get; }

    /// <inheritdoc />
    public DataSetFieldDTO DataSetSortWeightField { get; }

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy()
    {
        // New outer and inner lists keep filter and grouping edits on the copy away from the
        // original. A with-expression would share them. Because these lists are new instances, the
        // copy never compares equal to its source under record equality. Identifier, the sort
        // weight field and EntityFields are handed over unchanged. A null list or null inner
        // filter list throws ArgumentNullException.
        return new ConcatSortWeightSetAnalysisAndTotalExpressionProperties(Level, AliasExpression, AggregateExpression,
            UId, new List<KeyValuePair<int, string>>(TotalGrouping), new List<int>(BlockedFilters), Identifier,
            new List<List<DataConfigItem>>(ExpressionFilters.Select(inner => new List<DataConfigItem>(inner))),
            SortType, DataSetSortWeightField, EntityFields, Delimiter);
    }

    #region Display

    /// <inheritdoc />
    public override string ToString()
    {
        // Produces "TypeName { members }" in the same shape as the other expression property
        // records, with the closing space only when members were printed.
        var sb = new StringBuilder();
        sb.Append(nameof(ConcatSortWeightSetAnalysisAndTotalExpressionProperties));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The ", " goes in only after base members, so a base that prints nothing leaves no
        // leading comma.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ExpressionFilters = ");
        builder.Append(ExpressionFilters);
        builder.Append(", BlockedFilters = ");
        builder.Append(BlockedFilters);
        builder.Append(", Identifier = ");
        builder.Append(Identifier.ToString());
        builder.Append(", TotalGrouping = ");
        builder.Append(TotalGrouping);
        builder.Append(", SortType = ");
        builder.Append(SortType.ToString());
        builder.Append(", DataSetSortWeightField = ");
        // Identifier and DataSetSortWeightField must both be non-null, or printing throws
        // NullReferenceException. SortType is an enum and always prints.
        builder.Append(DataSetSortWeightField.ToString());
        return true;
    }

    #endregion
}
