/*
 * Array, dictionary and set helpers. Append builds a new array, and ReplaceAll rewrites the given
 * array in place. AddRange merges one dictionary into another, with a chosen rule for keys that
 * are already present, and it also adds a sequence to a set.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Infrastructure.Helpers.Collections;


public static class CollectionsExtensions
{
    public static IEnumerable<T> Concatenate<T>(params IEnumerable<T>[] enumerables)
    {
        // Flattens in argument order and lazily, so the inputs are read only when the result is
        // enumerated.
        return enumerables.SelectMany(e => e);
    }

    public static T[] ReplaceAll<T>(this T[] source, Func<T, T> replaceElement)
    {
        if (replaceElement == null)
        {
            throw new ArgumentNullException(nameof(replaceElement));
        }

        for (var i = 0; i < source.Length; i++)
        {
            // Writes back into source itself, so the returned array is the same instance the
            // caller passed in.
            source[i] = replaceElement(source[i]);
        }

        return source;
    }

    public static T[] Append<T>(this T[] source, params T[] elements)
    {
        // The result length is the sum of both lengths: [1,2] with 3 gives a new array [1,2,3],
        // and source is left unchanged.
        var newSource = new T[elements.Length + source.Length];
        Array.Copy(source, newSource, source.Length);

        for (var i = 0; i < elements.Length; i++)
        {
            newSource[source.Length + i] = elements[i];
        }

        return newSource;
    }

    public static void Add<T>(this T[] source, params T[] elements)
    {
        var length = source.Length;
        Array.Resize(ref source, length + elements.Length);
        for (var i = 0; i < elements.Length; i++)
        {
            source[length + i] = elements[i];
        }
    }

    public static void AddRange<TKey, TValue>(
        this IDictionary<TKey, TValue> dict,
        IDictionary<TKey, TValue> dictToAdd,
        DuplicateKeyBehavior behavior = DuplicateKeyBehavior.ThrowException)
    {      
        foreach (var item in dictToAdd)
        {
            // New keys are added under any behavior; the switch decides only what happens to keys
            // that dict already holds.
            if (!dict.ContainsKey(item.Key))
            {
                dict.Add(item.Key, item.Value);
                continue;
            }

            switch(behavior)
            {
                case DuplicateKeyBehavior.Skip:
                    continue;
                case DuplicateKeyBehavior.Replace:
                    dict[item.Key] = item.Value;
                    continue;
                case DuplicateKeyBehavior.ThrowException:
                    // Adding an existing key again makes a standard Dictionary throw
                    // ArgumentException, and the entries merged before it stay in dict.
                    dict.Add(item.Key, item.Value);
                    continue;
            }
        }
    }

    public static void AddRange<T>(this System.Collections.Generic.ISet<T> set, IEnumerable<T> range)
    {
        // ISet.Add ignores items that are already present, so duplicates in range are dropped
        // without error.
        foreach (T item in range)
            set.Add(item);
    }
}
