/*
 * Immutable tree entry holding a value with its key and parent key; it counts as root when its
 * parent key equals the type's default, such as null for int?.
 */
namespace ZaldeTec.Services.SubDatasets.Tree;

public readonly struct Node<TKey, TValue>
    where TValue : class
{
    public TKey Key { get; init; }
    public TKey ParentKey { get; init; }
    public TValue Value { get; init; }
    public bool IsRoot => ParentKey.Equals(default);

    public Node(TKey key, TValue value)
    {
        ParentKey = default!;
        Key = key;
        Value = value;
    }
}
