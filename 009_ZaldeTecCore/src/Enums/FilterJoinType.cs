/*
 * Joins filter conditions with And (0, the default) or Or (1).
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums;

public enum FilterJoinType
{
    [Description("And")]
    And,
    
    [Description("Or")]
    Or
}
