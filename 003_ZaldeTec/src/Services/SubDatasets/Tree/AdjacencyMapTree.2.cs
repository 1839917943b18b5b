/*
 * Builds a tree from a flat collection by matching each value's parent key to other values' keys,
 * storing each node's children in a dictionary. Construction picks the root, whose parent key is
 * the type default, then recursively records the child set of each node reachable from it.
 * GetChildren and the breadth-first walks read only that map.
 */
namespace ZaldeTec.Services.SubDatasets.Tree;

public class AdjacencyMapTree<TKey, TValue>
    where TValue : class
{
    public Node<TKey, TValue> RootNode { get; private set; }
    public int Count { get; private set; }

    private readonly Dictionary<Node<TKey, TValue>, HashSet<Node<TKey, TValue>>> _adjMap = new();

    public AdjacencyMapTree(IReadOnlyCollection<TValue> nodeValues, Func<TValue, TKey> keySelector, Func<TValue, TKey> parentKeySelector)
    {
        ArgumentNullException.ThrowIfNull(nodeValues, nameof(nodeValues));
        ArgumentNullException.ThrowIfNull(keySelector, nameof(keySelector));

        var nodes = nodeValues
            .Select(n => new Node<TKey, TValue>(
                key: keySelector(n),
                value: n)
            {
                ParentKey = parentKeySelector(n)
            })
            .ToList();
        Count = nodes.Count;

        if (!nodes.Any(n => n.IsRoot))
        {
            throw new ArgumentException($"Cannot find single root at parameter {nameof(nodeValues)} through {nameof(parentKeySelector)}", nameof(nodeValues));
        }
        RootNode = nodes.First(n => n.IsRoot);

        // Each call scans the full node list for children, so building is quadratic in node count.
        // Nodes not reachable from the root get no map entry, so GetChildren throws
        // KeyNotFoundException for them.
        void CreateNodeAdjacency(Node<TKey, TValue> node)
        {
            var children = new HashSet<Node<TKey, TValue>>(nodes
                .Where(n => n.ParentKey.Equals(node.Key)));

            _adjMap[node] = children;

            foreach (var child in children)
            {
                CreateNodeAdjacency(child);
            }
        }

        CreateNodeAdjacency(RootNode);
    }

    public IReadOnlySet<Node<TKey, TValue>> GetChildren(Node<TKey, TValue> node)
    {
        return _adjMap[node];
    }

    public Node<TKey, TValue> GetFirstBoundedNodeOrDefault(TValue value)
    {
        // Compares by reference and returns a default Node, with a null Value, when no node holds
        // this instance.
        return _adjMap.Keys.FirstOrDefault(k => k.Value == value);
    }

    public IEnumerable<Node<TKey, TValue>> GetBreadthFirst(Node<TKey, TValue> startNode)
    {
        List<Node<TKey, TValue>> currentLevel = new() { startNode };

        while (currentLevel.Count > 0)
        {
            foreach (var node in currentLevel)
            {
                yield return node;
            }

            // The next level is every child of the current level, and the loop stops once a level
            // has no children.
            currentLevel = currentLevel.SelectMany(GetChildren).ToList();
        }
    }

    public IEnumerable<Node<TKey, TValue>> GetBreadthFirst()
    {
        return GetBreadthFirst(RootNode);
    }
}
