/*
 * A lazy depth-first walk over any tree described by a children function. DescendantPropertyValues
 * uses it to visit every JSON object member and array item.
 */
namespace ZaldeTec.Infrastructure.Helpers
{
    public static class RecursiveEnumerableExtensions
    {
        /// <summary>
        /// Перебор в глубину.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(T root, Func<T, IEnumerable<T>> children, bool includeSelf = true)
        {
            if (includeSelf)
                yield return root;

            // An explicit stack of child enumerators replaces recursion, so each node is yielded
            // before its children. The finally block disposes any enumerators left on the stack
            // when the caller stops early.
            Stack<IEnumerator<T>> stack = new Stack<IEnumerator<T>>();
            try
            {
                stack.Push(children(root).GetEnumerator());

                while (stack.Count != 0)
                {
                    var enumerator = stack.Peek();
                    if (!enumerator.MoveNext())
                    {
                        stack.Pop();
                        enumerator.Dispose();
                        continue;
                    }

                    yield return enumerator.Current;
                    stack.Push(children(enumerator.Current).GetEnumerator());
                }
            }
            finally
            {
                foreach (var enumerator in stack)
                    enumerator.Dispose();
            }
        }
    }
}
