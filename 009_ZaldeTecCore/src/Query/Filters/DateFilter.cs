/*
 * Yields one predicate keeping DateTime values inside an inclusive UTC range when Between is set,
 * and none otherwise.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Filters;

public sealed record DateFilter : IQueryFilter<DateTime >
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<Between<DateTimeOffset >> Between { get; init; }

    public IEnumerable<Expression<Func<DateTime , bool >> > GetFilters()
    {
        if ( this .Between.TryGetValue( out var between ) )
        {
            var from  = between.From.UtcDateTime ;
            // A To at midnight becomes 23:59:59 that day, so the whole end day matches.
            var to = between.To.UtcDateTime.AddDays( 1 ).AddSeconds( -1 );
            yield return (x) => ( x >= from && x <= to )  ;
        }
    }
}
