/*
 * Wraps a filter node so its expression is built once and reused.
 */
namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public static class FilterNodeExtensions
    {
        public static CachedFilterNode<T> Cached<T>(this FilterNode<T> node)
        {
            return new CachedFilterNode<T>(node);
        }
    }
}
