/*
 * Builds predicates that test a collection of strings, one for each text option that is set.
 * GetFilters turns each set, non-empty option into an expression that lowercases both the element
 * and the option value before comparing them. The filters inherited from the base collection
 * filter are added after these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Filters;

public record CollectionFilterString : CollectionFilter<string>
{
    public Option<string> ContainsAnyLikeSubstring { get; init; }
        public Option<string> NotContainsAnyLikeSubstring { get; init; }
        /// <summary>
        /// With WhenWritingDefault, JSON output omits this option, and the three below it, when it
        /// holds its default value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<string> StartsWith { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<string> NotStartsWith { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<string> EndsWith { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<string> NotEndsWith { get; init; }

    /// <summary>
    /// Results are produced lazily in a fixed order: contains, not-contains, starts, ends,
    /// not-starts, not-ends, then the base filters.
    /// </summary>
    public override IEnumerable<Expression<Func<IEnumerable<string?>, bool>>> GetFilters()
    {
        // Unset or empty values add no predicate. For example, "ab" matches ["xAbc", "q"] because
        // "xabc" contains "ab".
        if (ContainsAnyLikeSubstring.TryGetValue(out var containsAnyLikeSubstring) && !string.IsNullOrEmpty(containsAnyLikeSubstring))
        {
            yield return x => x.Any(str => str.ToLower().Contains(containsAnyLikeSubstring.ToLower()));
        }
        if (NotContainsAnyLikeSubstring.TryGetValue(out var notContainsAnyLikeSubstring) && !string.IsNullOrEmpty(notContainsAnyLikeSubstring))
        {
            // Negating Any means no element may match. An empty collection therefore passes every
            // Not filter and fails every positive one.
            yield return x => !x.Any(str => str.ToLower().Contains(notContainsAnyLikeSubstring.ToLower()));
        }
        if (StartsWith.TryGetValue(out var startsWithString) && !string.IsNullOrEmpty(startsWithString))
        {
            yield return x => x.Any(str => str.ToLower().StartsWith(startsWithString.ToLower()));
        }
        if (EndsWith.TryGetValue(out var endsWithString) && !string.IsNullOrEmpty(endsWithString))
        {
            yield return x => x.Any(str => str.ToLower().EndsWith(endsWithString.ToLower()));
        }
        if (NotStartsWith.TryGetValue(out var notStartsWithString) && !string.IsNullOrEmpty(notStartsWithString))
        {
            yield return x => !x.Any(str => str.ToLower().StartsWith(notStartsWithString.ToLower()));
        }
        if (NotEndsWith.TryGetValue(out var notEndsWithString) && !string.IsNullOrEmpty(notEndsWithString))
        {
            yield return x => !x.Any(str => str.ToLower().EndsWith(notEndsWithString.ToLower()));
        }
        foreach (var f in base.GetFilters())
        {
            yield return f;
        }
    }
}
