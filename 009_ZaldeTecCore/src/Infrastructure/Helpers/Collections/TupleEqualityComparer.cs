/*
 * Compares (list, string, list, string) tuples by content: the strings use ordinal comparison and
 * the lists are compared element by element in order.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers.Collections;

public class TupleEqualityComparer : IEqualityComparer<(List<int>, string, List<int>, string)>
{
    public bool Equals((List<int>, string, List<int>, string) x, (List<int>, string, List<int>, string) y)
    {
        return string.Equals(x.Item2, y.Item2, StringComparison.Ordinal)
               && x.Item1.SequenceEqual(y.Item1)
               && x.Item3.SequenceEqual(y.Item3)
               && string.Equals(x.Item4, y.Item4, StringComparison.Ordinal);
    }

    public int GetHashCode((List<int>, string, List<int>, string) obj)
    {
        // Each list hashes as the sum of its element hashes, so tuples that are equal under Equals
        // always hash alike. All four members must be non-null here, because hashing dereferences
        // each of them.
        return (((17 * 23 + obj.Item2.GetHashCode())
                        * 23 + obj.Item1.Aggregate(0, (acc, val) => acc + val.GetHashCode()))
                        * 23 + obj.Item3.Aggregate(0, (acc, val) => acc + val.GetHashCode()))
                        * 23 + obj.Item4.GetHashCode();
    }
}
