/*
 * Immutable key, parent key and value triple; a node counts as root when its parent key equals
 * null.
 */
using System;

namespace ZaldeTec.Services.SubDatasets.Tree
{
    public readonly struct Node<TKey, TValue> where TValue : class
    {
        public TKey? Key { get; init; }
        public TKey? ParentKey { get; init; }
        public TValue Value { get; init; }

        public bool IsRoot => ParentKey!.Equals(null);

        public Node(TKey key, TValue value)
        {
            ParentKey = default;
            Key = key;
            Value = value;
        }
    }
}
