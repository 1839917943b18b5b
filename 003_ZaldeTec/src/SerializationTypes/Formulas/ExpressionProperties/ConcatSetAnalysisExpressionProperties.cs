/*
 * Holds the settings of a concatenation expression that also carries set-analysis filters. The
 * constructor hands the shared values to ConcatSimpleExpressionPropertiesBase and keeps the filter
 * lists and identifier itself. DeepCopy then rebuilds the record with fresh list containers.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record ConcatSetAnalysisExpressionProperties : ConcatSimpleExpressionPropertiesBase,
    Core.Interfaces.Formulas.Extension.ISetAnalysisExpression
{
    public ConcatSetAnalysisExpressionProperties(
        int level,
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        List<int> blockedFilters,
        Core.Interfaces.Formulas.Extension.Identifiers identifier,
        List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>> expressionFilters,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter) : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // The lists are kept as given, not copied, so the caller's lists stay shared with this
        // record. Neither may be null when DeepCopy runs, since ToList and Select throw on a null
        // source.
        BlockedFilters = blockedFilters;
        Identifier = identifier;
        ExpressionFilters = expressionFilters;
    }

    public List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>> ExpressionFilters { get; set; }

    public List<int> BlockedFilters { get; set; }

    public Core.Interfaces.Formulas.Extension.Identifiers Identifier { get; set; }

    /// <summary>
    /// Copies containers, not items: two inner filter lists of 3 and 1 items become two new lists
    /// holding the same 4 DataConfigItem objects. EntityFields is passed on as the same reference.
    /// </summary>
    public override IBaseExpressionProperties DeepCopy()
    {
        return new ConcatSetAnalysisExpressionProperties(Level, AliasExpression, AggregateExpression, UId, 
            BlockedFilters.ToList(),
            Identifier,
            ExpressionFilters.Select( IInner => IInner.ToList() ).ToList(),
            EntityFields,
            Delimiter);
    }
}
