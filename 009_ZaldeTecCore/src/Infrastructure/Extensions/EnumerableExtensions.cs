/*
 * Projects a sequence lazily and passes each element a running index of any addable struct type,
 * which begins at start and grows by increment per element.
 */
using System.Numerics;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class EnumerableExtensions
{
    public static IEnumerable<TResult> SelectIndexed<TSource, TResult, TIndex>(
        this IEnumerable<TSource> source,
        TIndex start,
        TIndex increment,
        Func<TSource, TIndex, TResult> selector
    ) where TIndex : struct, IAdditionOperators<TIndex, TIndex, TIndex>
    {
        foreach (var item in source)
        {
            yield return selector(item, start);
            // start is the iterator's own copy, so every enumeration restarts from the caller's
            // value; start 10 with increment 5 yields 10, 15, 20.
            start += increment;
        }
    }
}
