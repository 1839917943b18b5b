/*
 * AND is 0 and OR is 1; FirstElement's explicit 2 equals its implicit value.
 */
namespace ZaldeTec.Core.Enums
{
    public enum JoinType
    {
        AND,
        OR,
        FirstElement = 2,
    }
}
