/*
 * Holds the settings of a distinct concatenation expression that combines set-analysis filters, a
 * sort weight and a total grouping. The constructor passes the shared values to
 * ConcatSimpleExpressionPropertiesBase and stores the rest itself. DeepCopy rebuilds the record
 * with new list containers but shared field objects.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctConcatSortWeightSetAnalysisAndTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase,
    ISortWeightExpressionProperties,
    Core.Interfaces.Formulas.Extension.ISetAnalysisExpression,
    Core.Interfaces.Formulas.Extension.ITotalExpression,
    IDistinctExpression
{
    public DistinctConcatSortWeightSetAnalysisAndTotalExpressionProperties(
        int level, 
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        List<KeyValuePair<int, string>> totalGrouping,
        List<int> blockedFilters,
        Core.Interfaces.Formulas.Extension.Identifiers identifier,
        List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>> expressionFilters,
        ConfigSortType sortType,
        DataSetFieldDTO dataSetSortWeightField,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter) : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // All four reference arguments are stored without copying. TotalGrouping, BlockedFilters
        // and ExpressionFilters must be non-null for DeepCopy, since ToList and Select throw on a
        // null source.
        TotalGrouping = totalGrouping;
        BlockedFilters = blockedFilters;
        Identifier = identifier;
        ExpressionFilters = expressionFilters;
        SortType = sortType;
        DataSetSortWeightField = dataSetSortWeightField;
    }

    public List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>> ExpressionFilters { get; set; }

    public List<int> BlockedFilters { get; set; }

    public Core.Interfaces.Formulas.Extension.Identifiers Identifier { get; set; }

    /// <summary>
    /// Copying this list yields independent entries: KeyValuePair is a struct and strings are
    /// immutable, so each int–string pair is duplicated by value.
    /// </summary>
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; }

    /// <summary>
    /// Get-only, so the sort settings cannot change after construction; DeepCopy carries them over
    /// unchanged.
    /// </summary>
    public ConfigSortType SortType { get; }

    public DataSetFieldDTO DataSetSortWeightField { get; }

    /// <summary>
    /// For example, ExpressionFilters with inner lists of 2 and 0 items becomes two new lists, one
    /// holding the same 2 DataConfigItem objects and one empty. DataSetSortWeightField and
    /// EntityFields stay shared with the original.
    /// </summary>
    public override IBaseExpressionProperties DeepCopy()
    {
        return new DistinctConcatSortWeightSetAnalysisAndTotalExpressionProperties(Level, AliasExpression, AggregateExpression, UId,
            TotalGrouping.ToList(),
            BlockedFilters.ToList(),
            Identifier,
            ExpressionFilters.Select(IInner => IInner.ToList()).ToList(),
            SortType,
            DataSetSortWeightField,
            EntityFields,
            Delimiter);
    }
}
