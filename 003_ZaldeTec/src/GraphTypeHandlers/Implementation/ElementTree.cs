/*
 * A tree node holding an optional value, child nodes and a key-value chain.
 */
namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ElementTree
{
    public string? Value { get; set; }
    public required List<ElementTree> Children { get; set; }
    public required Dictionary<string, string> ElementChain { get; set; }
}
