/*
 * Turns a flat collection into a tree using each value's key and parent key, mapping every node
 * reachable from the root to its set of direct children. Children lookup, value lookup and
 * breadth-first walks then read only that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Services.SubDatasets.Tree
{
    public class AdjacencyMapTree<TKey, TValue> where TValue : class
    {
        private readonly Dictionary<Node<TKey, TValue>, HashSet<Node<TKey, TValue>>> _adjMap = new();
        public Node<TKey, TValue> RootNode { get; private set; }
        public int Count { get; private set; }

        public AdjacencyMapTree(IReadOnlyCollection<TValue> nodeValues, Func<TValue, TKey> keySelector,
            Func<TValue, TKey> parentKeySelector)
        {
            ArgumentNullException.ThrowIfNull(nodeValues);
            ArgumentNullException.ThrowIfNull(keySelector);

            var nodes = nodeValues
                .Select(n => new Node<TKey, TValue>(keySelector(n), n) { ParentKey = parentKeySelector(n) })
                .ToList();

            Count = nodes.Count;

            if (!nodes.Any(n => n.IsRoot))
            {
                throw new ArgumentException("Cannot find single root at parameter nodeValues through parentKeySelector",
                    nameof(nodeValues));
            }

            // If several nodes have a null parent key, the first in input order becomes root and
            // the others stay out of the map.
            RootNode = nodes.First(n => n.IsRoot);

            void LoadTree(Node<TKey, TValue> parent)
            {
                var subNodes = nodes.Where(n => n.ParentKey!.Equals(parent.Key));
                var set = new HashSet<Node<TKey, TValue>>(subNodes);
                _adjMap[parent] = set;
                foreach (var node in set)
                {
                    LoadTree(node);
                }
            }

            LoadTree(RootNode);
        }

        public IReadOnlySet<Node<TKey, TValue>> GetChildren(Node<TKey, TValue> node)
        {
            // Leaves map to an empty set, which ends the walks; a node outside the map makes the
            // indexer throw KeyNotFoundException.
            return _adjMap[node];
        }

        public Node<TKey, TValue> GetFirstBoundedNodeOrDefault(TValue value)
        {
            // Values are matched by reference; with no match the result is a default node.
            return _adjMap.Keys.FirstOrDefault(k => k.Value == value);
        }

        public IEnumerable<Node<TKey, TValue>> GetBreadthFirst(Node<TKey, TValue> startNode)
        {
            var currentLevel = new List<Node<TKey, TValue>> { startNode };

            while (currentLevel.Count > 0)
            {
                foreach (var node in currentLevel)
                {
                    yield return node;
                }

                // Example: root A with children B and C, and D under B, yields A, then B and C,
                // then D.
                currentLevel = currentLevel.SelectMany(GetChildren).ToList();
            }
        }

        public IEnumerable<Node<TKey, TValue>> GetBreadthFirst()
        {
            return GetBreadthFirst(RootNode);
        }
    }
}
