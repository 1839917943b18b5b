/*
 * Filter node kinds numbered from 0: Leaf 0, Or 1, And 2, Proxy 3.
 */
namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes;

public enum FilterNodeType
{
    Leaf = 0,
    Or,
    And,
    Proxy
}
