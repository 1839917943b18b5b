/*
 * Holds the settings of an aggregate expression that has set-analysis filter groups, blocked
 * filter indices, an identifier and total grouping. The constructor passes the common aggregate
 * settings to SimpleExpressionPropertiesBase. DeepCopy rebuilds every list so that editing a copy
 * leaves the original unchanged.
 */
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.Attributes.Formulas.Functions;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Helpers.Extensions;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

[PixGroup(PixGroupPropertyEnum.AggregateFormula)]
public sealed record SetAnalysisAndTotalExpression : SimpleExpressionPropertiesBase,
    ISetAnalysisExpression, ITotalExpression
{
    /// <summary>
    /// Each inner list is one filter group. DeepCopy duplicates the groups through the DeepCopy
    /// extension.
    /// </summary>
    public List<List<DataConfigItem>> ExpressionFilters { get; set; } = [];

    public List<int> BlockedFilters { get; set; } = [];

    public Identifiers Identifier { get; set; }

    /// <summary>
    /// Keys must be unique. DeepCopy copies the pairs through ToDictionary, which throws if a key
    /// repeats.
    /// </summary>
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; } = [];

    /// <summary>
    /// The lists are kept by reference, not copied, so the caller must not rely on them staying
    /// private. Call DeepCopy to detach them.
    /// </summary>
    public SetAnalysisAndTotalExpression(
        int level,
        AggregateExpression aggregateExpression,
        string alias,
        List<List<DataConfigItem>> expressionFilters,
        List<int> blockedFilters,
        List<KeyValuePair<int, string>> totalGrouping,
        bool coalescable,
        Identifiers identifier,
        ulong uId,
        IEnumerable<DataSetFieldDTO> entityFields,
        AggregateFunctionType aggregateFunctionType)
        : base(level, alias, coalescable, entityFields, aggregateExpression, uId, aggregateFunctionType)
    {
        ExpressionFilters = expressionFilters;
        BlockedFilters = blockedFilters;
        TotalGrouping = totalGrouping;
        Identifier = identifier;
    }

    /// <inheritdoc />
    public override IBaseExpressionProperties DeepCopy() => this with
    {
        ExpressionFilters = ExpressionFilters.DeepCopy(),
        BlockedFilters = [.. BlockedFilters],
        TotalGrouping = TotalGrouping.ToDictionary(static k => k.Key, static v => v.Value).ToList(),
        EntityFields = EntityFields.ToList()
    };
}
