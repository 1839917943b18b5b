/*
 * Turns each comparison bound that is set into its own CompareTo predicate, in a fixed order, then
 * appends the base PropertyFilter's predicates. Unset bounds add nothing, so with none set only
 * base predicates come out. Properties left at their default are omitted from serialized JSON.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Filters;

public sealed record OrderFilter<TProp > : PropertyFilter<TProp >
    where TProp : IComparable<TProp >
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp > LessThen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp > LessThenOrEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp > GreaterThen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp > GreaterThenOrEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<Between<TProp >> Between { get; init; }

    public override IEnumerable<Expression<Func<TProp , bool >> > GetFilters()
    {
        // Each bound is read only when the iterator reaches it, and its lambda captures that local
        // value.
        if ( this .LessThen.TryGetValue( out var lt ) )
        {
            yield return x => x.CompareTo( lt ) < 0;
        }

        if ( this .LessThenOrEqual.TryGetValue( out var lteq ) )
        {
            yield return x => x.CompareTo( lteq ) <= 0;
        }

        if ( this .GreaterThen.TryGetValue( out var gt ) )
        {
            yield return x => x.CompareTo( gt ) > 0;
        }

        if ( this .GreaterThenOrEqual.TryGetValue( out var gteq ) )
        {
            yield return x => x.CompareTo( gteq ) >= 0;
        }

        if ( this .Between.TryGetValue( out var between ) )
        {
            // Both ends are inclusive: From 5, To 10 keeps 5 and 10 but not 11, and a From above
            // To keeps nothing.
            yield return x => x.CompareTo( between.To ) <= 0 && x.CompareTo( between.From ) >= 0;
        }

        foreach ( var expr in base .GetFilters() )
        {
            yield return expr ;
        }
    }
}
