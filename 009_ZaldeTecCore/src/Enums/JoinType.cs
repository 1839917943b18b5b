/*
 * Combines conditions by AND (0), OR (1) or FirstElement (2).
 */
namespace ZaldeTec.Core.Enums;

public enum JoinType
{
    AND = 0,

    OR,

    FirstElement
}
