/*
 * Holds the settings of a concatenation expression that carries set-analysis filters and a sort
 * weight. The constructor passes the shared values to ConcatSimpleExpressionPropertiesBase and
 * stores the filters, identifier, sort type and weight field itself. DeepCopy rebuilds the record
 * with new list containers.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record ConcatSortWeightSetAnalysisExpressionProperties : ConcatSimpleExpressionPropertiesBase,
    ISortWeightExpressionProperties,
    Core.Interfaces.Formulas.Extension.ISetAnalysisExpression
{
    public ConcatSortWeightSetAnalysisExpressionProperties(
        int level,
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        List<int> blockedFilters,
        Core.Interfaces.Formulas.Extension.Identifiers identifier,
        List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>> expressionFilters,
        ConfigSortType sortType,
        DataSetFieldDTO dataSetSortWeightField,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter) : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // The filter lists are stored by reference, so later changes by the caller show up here. A
        // null list makes DeepCopy throw, because ToList and Select reject a null source.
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
    /// SortType and DataSetSortWeightField have no setter, so they are fixed at construction,
    /// unlike the filter properties, which can be replaced.
    /// </summary>
    public ConfigSortType SortType { get; }

    public DataSetFieldDTO DataSetSortWeightField { get; }

    /// <summary>
    /// Only BlockedFilters and each inner ExpressionFilters list get new containers. The
    /// DataConfigItem objects, DataSetSortWeightField and EntityFields are shared with the
    /// original, so a change made through one record's object is seen by both.
    /// </summary>
    public override IBaseExpressionProperties DeepCopy()
    {
        return new ConcatSortWeightSetAnalysisExpressionProperties(Level, AliasExpression, AggregateExpression, UId,
            BlockedFilters.ToList(),
            Identifier,
            ExpressionFilters.Select( IInner => IInner.ToList()).ToList(),
            SortType,
            DataSetSortWeightField,
            EntityFields,
            Delimiter);
    }
}
