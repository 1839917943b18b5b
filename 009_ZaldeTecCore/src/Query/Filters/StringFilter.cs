using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Filters;

/// <summary>
/// Text criteria on top of the equality and range ones of <see cref="PropertyFilter{TProp}"/>.
/// Contains, StartsWith, EndsWith, their negations and EqualsIgnoreCase ignore case; the Strict
/// variants compare case-sensitively. A set but null value adds no predicate. A null property
/// value never matches a positive criterion and always matches a negated one.
/// </summary>
public record StringFilter : PropertyFilter<string>
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> Contains { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> StrictContains { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> NotContains { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> StartsWith { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> StrictStartsWith { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> NotStartsWith { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> EndsWith { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> NotEndsWith { get; init; } = default;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Option<string> EqualsIgnoreCase { get; init; } = default;

    public override IEnumerable<Expression<Func<string, bool>>> GetFilters()
    {
        foreach (var filter in base.GetFilters())
        {
            yield return filter;
        }

        // Values are lowered here, outside the expression, so only the column side is lowered in
        // the query.
        if (Contains.TryGetValue(out var contains) && contains is not null)
        {
            var value = contains.ToLower();
            yield return x => x != null && x.ToLower().Contains(value);
        }
        if (StrictContains.TryGetValue(out var strictContains) && strictContains is not null)
        {
            yield return x => x != null && x.Contains(strictContains);
        }
        if (NotContains.TryGetValue(out var notContains) && notContains is not null)
        {
            var value = notContains.ToLower();
            yield return x => x == null || !x.ToLower().Contains(value);
        }
        if (StartsWith.TryGetValue(out var startsWith) && startsWith is not null)
        {
            var value = startsWith.ToLower();
            yield return x => x != null && x.ToLower().StartsWith(value);
        }
        if (StrictStartsWith.TryGetValue(out var strictStartsWith) && strictStartsWith is not null)
        {
            yield return x => x != null && x.StartsWith(strictStartsWith);
        }
        if (NotStartsWith.TryGetValue(out var notStartsWith) && notStartsWith is not null)
        {
            var value = notStartsWith.ToLower();
            yield return x => x == null || !x.ToLower().StartsWith(value);
        }
        if (EndsWith.TryGetValue(out var endsWith) && endsWith is not null)
        {
            var value = endsWith.ToLower();
            yield return x => x != null && x.ToLower().EndsWith(value);
        }
        if (NotEndsWith.TryGetValue(out var notEndsWith) && notEndsWith is not null)
        {
            var value = notEndsWith.ToLower();
            yield return x => x == null || !x.ToLower().EndsWith(value);
        }
        if (EqualsIgnoreCase.TryGetValue(out var equalsIgnoreCase) && equalsIgnoreCase is not null)
        {
            var value = equalsIgnoreCase.ToLower();
            yield return x => x != null && x.ToLower() == value;
        }
    }

    /// <summary>
    /// Splits Contains at the separator into one filter per part (parts trimmed, empty ones
    /// dropped), each keeping the other criteria. Without a Contains, or when it holds no part,
    /// the filter itself is the only item.
    /// </summary>
    public IEnumerable<StringFilter> ToStringFilterCollection(string separator)
    {
        if (!Contains.TryGetValue(out var contains) || contains is null)
        {
            return [this];
        }

        var parts = contains.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0
            ? [this]
            : parts.Select(part => this with { Contains = part }).ToList();
    }
}
