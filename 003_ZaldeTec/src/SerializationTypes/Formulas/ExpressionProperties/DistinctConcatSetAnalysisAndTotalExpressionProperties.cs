using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
///     Represents expression properties for distinct concatenation expressions that support set analysis and total
///     calculations.
/// </summary>
public sealed record DistinctConcatSetAnalysisAndTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase,
    ISetAnalysisExpression, ITotalExpression, IDistinctExpression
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
    /// <param name="entityFields">The list of entity fields</param>
    /// <param name="delimiter">The delimeter of the concatenated fields</param>
    public DistinctConcatSetAnalysisAndTotalExpressionProperties(int level, string aliasExpression,
        AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping,
        List<int> blockedFilters, Identifiers identifier, List<List<DataConfigItem>> expressionFilters,
        IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // The caller's list instances are kept as they are. Mutating them afterwards changes this
        // record's filters and groupings too.
        TotalGrouping = totalGrouping;
        BlockedFilters = blockedFilters;
        Identifier = identifier;
        ExpressionFilters = expressionFilters;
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
    public override IBaseExpressionProperties DeepCopy()
    {
        // Outer and inner lists are rebuilt so the copy's filters, blocked ids and groupings can
        // change without touching this record, which a with-expression would not ensure.
        // TotalGrouping holds KeyValuePair structs, so copying that list is enough. Identifier and
        // EntityFields are handed over unchanged. A null list or inner list throws
        // ArgumentNullException.
        return new DistinctConcatSetAnalysisAndTotalExpressionProperties
        (
            Level,
            AliasExpression,
            AggregateExpression,
            UId,
            new List<KeyValuePair<int, string>>(TotalGrouping),
            new List<int>(BlockedFilters),
            Identifier,
            new List<List<DataConfigItem>>(ExpressionFilters.Select(inner => new List<DataConfigItem>(inner))),
            EntityFields,
            Delimiter
        );
    }

    #region Display

    /// <inheritdoc />
    public override string ToString()
    {
        // Builds "TypeName { members }" like the other concatenation records. The space before the
        // brace appears only if PrintMembers returned true.
        var sb = new StringBuilder();
        sb.Append(nameof(DistinctConcatSetAnalysisAndTotalExpressionProperties));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is appended only after base members, keeping the output free of a leading
        // separator.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ExpressionFilters = ");
        builder.Append(ExpressionFilters);
        builder.Append(", BlockedFilters = ");
        builder.Append(BlockedFilters);
        builder.Append(", Identifier = ");
        // A null Identifier makes this throw NullReferenceException.
        builder.Append(Identifier.ToString());
        builder.Append(", TotalGrouping = ");
        builder.Append(TotalGrouping);
        return true;
    }

    #endregion
}
