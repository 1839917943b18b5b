/*
 * Extension helpers over string-keyed element chains: one formats a chain as text with category
 * keys placed last, one tests whether a chain contains every entry of another, and one picks the
 * keys that have data, either directly or by a raw-key prefix match.
 */
using System.Collections.Frozen;
using System.Text;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public static class PivotTableHelper
{
    /// <summary>
    /// Non-category entries come first, in the dictionary's enumeration order, then categories in
    /// list order; categories absent from the chain are skipped. For example, {a:1, b:2} with
    /// categories [a] gives "b: 2 | a: 1".
    /// </summary>
    public static string ConvertToString(this IReadOnlyDictionary<string, string> elementsChain, IReadOnlyList<string> categories)
    {
        StringBuilder result = new StringBuilder();

        void AppendElement(string key, string value)
        {
            if (result.Length > 0)
            {
                result.Append(" | ");
            }
            result.Append(key).Append(": ").Append(value);
        }

        foreach (var (key, value) in elementsChain)
        {
            if (!categories.Contains(key))
            {
                AppendElement(key, value);
            }
        }
        foreach (string category in categories)
        {
            if (elementsChain.TryGetValue(category, out var value))
            {
                AppendElement(category, value);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// A key is kept if it is itself a data key, or if any data key, mapped back to its raw form,
    /// starts with the key's raw form. Keys with no mapping stand for themselves.
    /// </summary>
    public static FrozenSet<string> GetKeysWithData(IEnumerable<string> keys, ICollection<string> dataKeys, IReadOnlyDictionary<string, string> keysByRawKey)
    {
        // Inverts the raw-key map so that display keys can be turned back into raw keys;
        // ToDictionary throws if two raw keys map to the same key.
        var rawKeysByKey = keysByRawKey.ToDictionary(kvp => kvp.Value, kvp => kvp.Key, StringComparer.Ordinal);
        var dataRawKeys = dataKeys.Select(key => rawKeysByKey.GetValueOrDefault(key) ?? key).ToList();

        return keys
            .Where(key => dataKeys.Contains(key) || DataContainsKey(key))
            .ToFrozenSet();

        bool DataContainsKey(string key)
        {
            var rawKey = rawKeysByKey.GetValueOrDefault(key) ?? key;
            return dataRawKeys.Any(dataRawKey => dataRawKey.StartsWith(rawKey, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// True when every entry of the second chain appears with an equal value in the first; an empty
    /// second chain always gives true.
    /// </summary>
    public static bool Includes(this IReadOnlyDictionary<string, string> elementsChain1, IReadOnlyDictionary<string, string> elementsChain2)
    {
        foreach (var (key2, value2) in elementsChain2)
        {
            if (!elementsChain1.TryGetValue(key2, out string? value1) || value2 != value1)
            {
                return false;
            }
        }
        return true;
    }
}
