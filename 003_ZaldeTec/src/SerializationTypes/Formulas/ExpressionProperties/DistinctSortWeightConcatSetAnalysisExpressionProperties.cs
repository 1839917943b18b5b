/*
 * Holds the settings of a distinct concatenation expression with filters that is also ordered by a
 * sort weight. The base record keeps the level, alias, aggregate, id, entity fields and delimiter.
 * This record adds grouped expression filters, blocked filter numbers, an identifier, a sort type
 * and the field that supplies the sort weight. DeepCopy copies only the two filter lists and
 * passes the other values on unchanged. ToString and PrintMembers extend the base record text with
 * every added member.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctSortWeightConcatSetAnalysisExpressionProperties : ConcatSimpleExpressionPropertiesBase, IDistinctExpression, ISetAnalysisExpression, ISortWeightExpressionProperties
{
    public DistinctSortWeightConcatSetAnalysisExpressionProperties(
        int level,
        string aliasExpression,
        AggregateExpression aggregateExpression,
        ulong uId,
        List<int> blockedFilters,
        Identifiers identifier,
        List<List<DataConfigItem>> expressionFilters,
        ConfigSortType sortType,
        DataSetFieldDTO dataSetSortWeightField,
        IEnumerable<DataSetFieldDTO> entityFields,
        string delimiter) 
        : base(
            level,
            aliasExpression,
            aggregateExpression,
            uId,
            entityFields,
            delimiter)
    {
        BlockedFilters = blockedFilters;
        Identifier = identifier;
        ExpressionFilters = expressionFilters;
        SortType = sortType;
        DataSetSortWeightField = dataSetSortWeightField;
    }

    public List<List<DataConfigItem>> ExpressionFilters { get; set; }

    public List<int> BlockedFilters { get; set; }

    public Identifiers Identifier { get; set; }

    /// <summary>
    /// SortType and DataSetSortWeightField have no setter, so they can only be set through the
    /// constructor and stay fixed afterwards, unlike the filter members.
    /// </summary>
    public ConfigSortType SortType { get; }

    public DataSetFieldDTO DataSetSortWeightField { get; }

    /// <summary>
    /// The outer filter list and each inner group are rebuilt, so adding or removing filters on the
    /// copy leaves the source alone. The DataConfigItem entries, the sort weight field and the
    /// entity fields are passed on as they are.
    /// </summary>
    public override IBaseExpressionProperties DeepCopy()
    {
        return new DistinctSortWeightConcatSetAnalysisExpressionProperties(
            Level,
            AliasExpression,
            AggregateExpression,
            UId,
            new List<int>(BlockedFilters),
            Identifier,
            new List<List<DataConfigItem>>(
                ExpressionFilters.Select(inner => new List<DataConfigItem>(inner))),
            SortType,
            DataSetSortWeightField,
            EntityFields,
            Delimiter);
    }

    /// <summary>
    /// Writes "TypeName { members }" and adds the space before the brace only when PrintMembers
    /// reports output, which it always does here.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append($"{nameof(DistinctSortWeightConcatSetAnalysisExpressionProperties)}");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(" ");
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Members are written in order after the base output: the filters, blocked filters,
    /// identifier, sort type and then the sort weight field. The two lists print as their type
    /// names, not their contents.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ExpressionFilters = ");
        builder.Append(ExpressionFilters);
        builder.Append(", BlockedFilters = ");
        builder.Append(BlockedFilters);
        builder.Append(", Identifier = ");
        builder.Append(Identifier.ToString());
        builder.Append(", SortType = ");
        builder.Append(SortType.ToString());
        builder.Append(", DataSetSortWeightField = ");
        builder.Append(DataSetSortWeightField.ToString());
        return true;
    }
}
