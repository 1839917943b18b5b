/*
 * Applies the same day-range test to nullable dates, but null never matches and the bounds are
 * converted differently.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Filters;

public sealed record NullableDateFilter : IQueryFilter<DateTime? >
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<Between<DateTimeOffset >> Between { get; init; }

    public IEnumerable<Expression<Func<DateTime? , bool >> > GetFilters()
    {
        if ( this .Between.TryGetValue( out var between ) )
        {
            // DateTime drops the offset, and ToUniversalTime treats that unspecified clock time as
            // the machine's local time.
            var from = between.From.DateTime.ToUniversalTime();
            var to = between.To.DateTime.AddDays( 1 ).AddSeconds( -1 ).ToUniversalTime();
            yield return (x) => x.HasValue && ( x.Value.ToUniversalTime() >= from && x.Value.ToUniversalTime() <= to ) ;
        }
    }
}
