/*
 * Expression properties for a distinct total aggregate: the shared aggregate settings live in
 * SimpleExpressionPropertiesBase, and this record adds TotalGrouping, pairs of group order and
 * dataset column. DeepCopy rebuilds the grouping and entity-field lists so a copy can be edited on
 * its own, while PrintMembers, GetHashCode and Equals fold TotalGrouping into the record's text
 * and equality.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record DistinctTotalExpressionProperties: SimpleExpressionPropertiesBase, ITotalExpression, IDistinctExpression 
{ 
    /// <summary>
    /// TotalGrouping group key is total group order and value is column in dataset
    /// </summary>
    [JsonPropertyName(nameof(TotalGrouping))] 
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; } = []; 
    
    public DistinctTotalExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias, 
        List<KeyValuePair<int, string>> totalGrouping, bool coalescable, ulong uId, 
        IEnumerable<DataSetFieldDTO> entityFields, AggregateFunctionType aggregateFunctionType) : base(level, alias, 
        coalescable, entityFields, aggregateExpression, uId, aggregateFunctionType) 
    { 
        TotalGrouping = totalGrouping; 
    }

    /// <summary>
    /// with runs the private copy constructor, which shares the list, then swaps in new lists;
    /// ToDictionary throws if two pairs have the same group order.
    /// </summary>
    public override IBaseExpressionProperties DeepCopy() => this with
    { 
        TotalGrouping = TotalGrouping.ToDictionary(k => k.Key, v => v.Value)
            .ToList(), 
        EntityFields = EntityFields.ToList() 
    }; 

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("TotalGrouping = ");
        builder.Append(TotalGrouping);
        return true;
    }

    public override int GetHashCode() => base.GetHashCode() * -1521134295 +
                                         EqualityComparer<List<KeyValuePair<int, string>>>.Default.GetHashCode(
                                             TotalGrouping);

    /// <summary>
    /// == on a List compares references, so a deep copy is not equal to its source; a null other
    /// stops at base.Equals before TotalGrouping is read.
    /// </summary>
    public bool Equals(DistinctTotalExpressionProperties? other) =>
        ReferenceEquals(this, other) || base.Equals(other) && TotalGrouping == other.TotalGrouping;

    private DistinctTotalExpressionProperties(DistinctTotalExpressionProperties original) : base(original) =>
        TotalGrouping = original.TotalGrouping;
}
