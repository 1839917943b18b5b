/*
 * Turns optional comparison criteria for one value type into predicate expressions over that type.
 * Each criterion that holds a value yields at most one expression, in a fixed order: equal, not
 * equal, in list, not in list, greater, less. Criteria left unset yield nothing, so an empty
 * filter produces no expressions.
 */
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Filters;
public record PropertyFilter<TProp> : IQueryFilter<TProp>
{
    /// <summary>
    /// Criteria left at their default value are omitted when the filter is serialized to JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp> Equal { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp> NotEqual { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp> Greater { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp> Less { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp[]> ContainsIn { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<TProp[]> NotContainsIn { get; init; } = default;

    public virtual IEnumerable<Expression<Func<TProp, bool>>> GetFilters()
    {
        if (Equal.TryGetValue(out var equal))
        {
            // A null Equal value becomes an explicit null test, because calling Equals on null
            // would throw.
            if (equal is null)
            {
                yield return x => x == null;
            }
            else
            {
                yield return x => equal.Equals(x);
            }
        }
        if (NotEqual.TryGetValue(out var notEqual))
        {
            if (notEqual is null)
            {
                yield return x => x != null;
            }
            else
            {
                yield return x => !notEqual.Equals(x);
            }
        }
        // Unlike Equal, a list that is present but null adds no expression.
        if (ContainsIn.TryGetValue(out var containsIn) && containsIn is not null)
        {
            yield return x => Enumerable.Contains(containsIn, x);
        }
        if (NotContainsIn.TryGetValue(out var notContainsIn) && notContainsIn is not null)
        {
            yield return x => !Enumerable.Contains(notContainsIn, x);
        }
        if (Greater.TryGetValue(out var greater) && greater is not null)
        {
            // Both bounds are strict, so for ints Greater 5 with Less 10 matches only 6 through 9.
            yield return x => Comparer<TProp>.Default.Compare(x, greater) > 0;
        }
        if (Less.TryGetValue(out var less) && less is not null)
        {
            yield return x => Comparer<TProp>.Default.Compare(x, less) < 0;
        }
    }
}
