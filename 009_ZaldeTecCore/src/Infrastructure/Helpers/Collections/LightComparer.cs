/*
 * Wraps a comparison delegate as an IComparer, so a lambda can be passed where sorting or
 * ordered-collection APIs need a comparer. The non-generic class is only a factory for it.
 */
using System.Collections;

namespace ZaldeTec.Core.Infrastructure.Helpers.Collections;

public sealed class LightComparer<T> : IComparer<T>
{
    private readonly Func<T?, T?, int> _compareFunc;

    public LightComparer(Func<T?, T?, int> compareFunc)
    {
        // A null delegate is rejected here, so Compare never has to check it.
        _compareFunc = compareFunc ?? throw new ArgumentNullException(nameof(compareFunc));
    }

    public int Compare(T? x, T? y) => _compareFunc(x, y);
}

public static class LightComparer
{
    public static LightComparer<T> Create<T>(Func<T?, T?, int> compareFunc) =>
        new LightComparer<T>(compareFunc);
}
