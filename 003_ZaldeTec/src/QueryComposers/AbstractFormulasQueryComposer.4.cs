/*
 * Gives two private record types value equality so they can serve as lookup keys for aggregation
 * CTEs. AggregationCteKey compares its dataset ids, filter groups, group-by ids and sort weight
 * key, and builds a matching hash. FilterEqualityKey reduces a filter to its id, type, join and
 * ordered values.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Formulas;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    private sealed partial record AggregationCteKey
    {
        public bool Equals(AggregationCteKey other)
        {
            if (other is null)
                return false;

            // Id lists must match in order, so [1, 2] and [2, 1] give different keys; the sort
            // weight key is compared by exact characters.
            return DataSetIds.SequenceEqual(other.DataSetIds)
                && AreEquivalentFilterGroups(FilterGroups, other.FilterGroups)
                && GroupByIds.SequenceEqual(other.GroupByIds)
                && string.Equals(SortWeightKey, other.SortWeightKey, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            foreach (var id in DataSetIds)
            {
                hashCode.Add(id);
            }

            // Equals and this hash must agree, so any two keys that Equals finds equal must yield
            // the same hash.
            foreach (var group in NormalizeFilterGroups(FilterGroups))
            {
                hashCode.Add(group.JoinType);
                foreach (var filter in group.DataFilters)
                {
                    hashCode.Add(ToFilterEqualityKey(filter));
                }
            }

            foreach (var id in GroupByIds)
            {
                hashCode.Add(id);
            }

            // The ordinal comparer keeps the hash in step with the ordinal comparison in Equals.
            hashCode.Add(SortWeightKey, StringComparer.Ordinal);
            return hashCode.ToHashCode();
        }
    }

    /// <summary>
    /// The custom Equals compares the Values strings one by one, not through the list's own Equals.
    /// </summary>
    private sealed record FilterEqualityKey(
        int Id,
        FilterType? FilterType,
        JoinType? Join,
        IReadOnlyList<string> Values)
    {
        public bool Equals(FilterEqualityKey other)
        {
            // Value order matters, so ["a", "b"] differs from ["b", "a"]; the count check returns
            // early on lists of different lengths.
            return other is not null
                && Id == other.Id
                && FilterType == other.FilterType
                && Join == other.Join
                && Values.Count == other.Values.Count
                && Values.SequenceEqual(other.Values, StringComparer.Ordinal);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(Id);
            hashCode.Add(FilterType);
            hashCode.Add(Join);
            // Values are hashed in order and ordinally, matching how Equals compares them.
            foreach (var value in Values)
            {
                hashCode.Add(value, StringComparer.Ordinal);
            }

            return hashCode.ToHashCode();
        }
    }
}
