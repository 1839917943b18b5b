/*
 * Extension helpers that rewrite an array in place, build a longer copy of an array, and copy
 * every pair of one dictionary into another.
 */
namespace ZaldeTec.Infrastructure.Extensions;

public static class CollectionsExtensions
{
    /// <summary>
    /// Overwrites each slot with the delegate's result and returns the same array instance.
    /// </summary>
    public static T[] ReplaceAll<T>(this T[] source, Func<T, T> replaceElement)
    {
        if (replaceElement == null)
            throw new ArgumentNullException(nameof(replaceElement));

        for (int i = 0; i < source.Length; i++)
        {
            source[i] = replaceElement(source[i]);
        }

        return source;
    }

    public static T[] Append<T>(this T[] source, params T[] elements)
    {
        // Builds a new array with the source first and the extras after, e.g. [1, 2].Append(3, 4)
        // gives [1, 2, 3, 4].
        T[] arr = new T[elements.Length + source.Length];
        Array.Copy(source, arr, source.Length);
        for (int i = 0; i < elements.Length; i++)
        {
            arr[source.Length + i] = elements[i];
        }

        return arr;
    }

    public static void Add<T>(this T[] source, params T[] elements)
    {
        int init = source.Length;
        Array.Resize(ref source, init + elements.Length);
        for (int i = 0; i < elements.Length; i++)
        {
            source[init + i] = elements[i];
        }
    }

    public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> dictToAdd)
    {
        foreach (KeyValuePair<TKey, TValue> item in dictToAdd)
        {
            // Add rather than the indexer, so a key already present throws and leaves earlier
            // pairs added.
            dict.Add(item.Key, item.Value);
        }
    }
}
