/*
 * How conditions combine: AND is the zero default, then OR or first element.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalJoinType
    {
        AND = 0,
        OR = 1,
        FirstElement = 2,
    }
}
