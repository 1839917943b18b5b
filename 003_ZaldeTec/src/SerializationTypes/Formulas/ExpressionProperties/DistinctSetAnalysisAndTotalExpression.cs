/*
 * Holds the settings of an aggregate expression that carries set-analysis filter groups, blocked
 * filter indices, an identifier and total grouping. Settings shared with other aggregate
 * expressions go to SimpleExpressionPropertiesBase, and this record adds the filter and grouping
 * lists. DeepCopy builds fresh lists so that a copy can be changed without touching the original.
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
public sealed record DistinctSetAnalysisAndTotalExpression : SimpleExpressionPropertiesBase,
    ISetAnalysisExpression, ITotalExpression, IDistinctExpression
{
    /// <summary>
    /// Each inner list is one filter group. DeepCopy copies these groups with the DeepCopy
    /// extension instead of sharing them.
    /// </summary>
    public List<List<DataConfigItem>> ExpressionFilters { get; set; } = [];

    public List<int> BlockedFilters { get; set; } = [];

    public Identifiers Identifier { get; set; }

    /// <summary>
    /// Keys must be distinct. DeepCopy passes these pairs through ToDictionary, which throws on a
    /// duplicate key.
    /// </summary>
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; } = [];

    /// <summary>
    /// The lists are stored as given and are not copied, so later changes by the caller show up
    /// here. Call DeepCopy to get independent lists.
    /// </summary>
    public DistinctSetAnalysisAndTotalExpression(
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
