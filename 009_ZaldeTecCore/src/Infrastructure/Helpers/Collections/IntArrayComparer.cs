/*
 * Orders int arrays lexicographically: the first differing element decides, and when one array is
 * a prefix of the other the shorter one sorts first, so [1,2] comes before [1,2,0], which comes
 * before [1,3].
 */
namespace ZaldeTec.Core.Infrastructure.Helpers.Collections;

public class IntArrayComparer : IComparer<int[]>
{
    public int Compare(int[] a, int[] b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var compared = a[i].CompareTo(b[i]);
            if (compared != 0) return compared;
        }

        return a.Length.CompareTo(b.Length);
    }
}
