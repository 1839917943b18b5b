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
///     Represents expression properties for concatenation expressions that support set analysis and total calculations.
/// </summary>
public sealed record ConcatSetAnalysisAndTotalExpressionProperties : ConcatSimpleExpressionPropertiesBase, ISetAnalysisExpression, ITotalExpression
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
    public ConcatSetAnalysisAndTotalExpressionProperties(int level, string aliasExpression,
        AggregateExpression aggregateExpression, ulong uId, List<KeyValuePair<int, string>> totalGrouping,
        List<int> blockedFilters, Identifiers identifier, List<List<DataConfigItem>> expressionFilters,
        IEnumerable<DataSetFieldDTO> entityFields, string delimiter)
        : base(level, aliasExpression, aggregateExpression, uId, entityFields, delimiter)
    {
        // These lists are kept as the caller's own instances, not copied. Later changes the caller
        // makes to them show up in this record.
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
        // A with-expression would share these lists. So the copy builds new outer and inner lists,
        // and adding or removing filters, blocked ids or groupings on it leaves the original
        // untouched. Identifier, EntityFields and the list items are passed on as they are. A null
        // list, or a null inner filter list, throws ArgumentNullException here.
        return new ConcatSetAnalysisAndTotalExpressionProperties
        (
            Level,
            AliasExpression,
            AggregateExpression,
            UId,
            new List<KeyValuePair<int, string>>(TotalGrouping),
            new List<int>(BlockedFilters), Identifier,
            new List<List<DataConfigItem>>(ExpressionFilters.Select(inner => new List<DataConfigItem>(inner))),
            EntityFields,
            Delimiter
        );
    }

    #region Display

    /// <inheritdoc />
    public override string ToString()
    {
        // Output follows the record display shape "TypeName { members }". The trailing space is
        // added only when PrintMembers reports it wrote something.
        var sb = new StringBuilder();
        sb.Append(nameof(ConcatSetAnalysisAndTotalExpressionProperties));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is written only when the base appended members, so the text never starts
        // with ", ".
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ExpressionFilters = ");
        builder.Append(ExpressionFilters);
        builder.Append(", BlockedFilters = ");
        builder.Append(BlockedFilters);
        builder.Append(", Identifier = ");
        // Identifier must be non-null here, or printing throws NullReferenceException.
        builder.Append(Identifier.ToString());
        builder.Append(", TotalGrouping = ");
        builder.Append(TotalGrouping);
        return true;
    }

    #endregion
}
