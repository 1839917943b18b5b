/*
 * Default is 1 and NullsLast is 2, so a zero value names neither.
 */
namespace ZaldeTec.Core.Enums;

public enum OrderMode
{
    Default = 1,

    NullsLast
}
