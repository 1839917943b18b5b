/*
 * Helpers for pivot-style row keys, where each key is a dictionary from category name to value:
 * one renders a chain as text in category order, the other tests whether one chain contains every
 * pair of another.
 */
namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ElementTree
{
    public string? Value { get; set; }

    public required List<ElementTree> Children { get; set; }

    public required Dictionary<string, string> ElementChain { get; set; }
}

public sealed class DataElement
{
    public required string RowKey { get; set; }
    public required string ColumnKey { get; set; }
    public required SerializationTypes.GraphResults.Concrete.GraphResultValue Value { get; set; }
}

public static class PivotTableHelper
{
    public static string ConvertToString(this IReadOnlyDictionary<string, string> elementsChain, IReadOnlyList<string> categories)
    {
        // Keys absent from categories get index -1 and so come first; e.g. {Region: EU, Year:
        // 2020} with categories [Year, Region] gives "Year: 2020 | Region: EU".
        return string.Join(" | ", elementsChain
            .OrderBy(e => categories.ToList().IndexOf(e.Key))
            .Select(e => $"{e.Key}: {e.Value}"));
    }

    public static bool Includes(this IReadOnlyDictionary<string, string> elementsChain1, IReadOnlyDictionary<string, string> elementsChain2, IReadOnlyList<string> categories)
    {
        var orderedKeys = elementsChain2.Keys.OrderBy(k => categories.ToList().IndexOf(k)).ToList();

        bool includes = true;
        foreach (string key in orderedKeys)
        {
            // A missing key or a differing value ends the loop; an empty second chain leaves
            // includes true, so every chain includes the empty one.
            if (!elementsChain1.TryGetValue(key, out string? value1) || elementsChain2[key] != value1)
            {
                includes = false;
                break;
            }
        }

        return includes;
    }
}
