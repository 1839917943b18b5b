/*
 * Business exception with a parameterless and a message constructor, both forwarding directly to
 * BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.AdminSecurityRule;

public sealed class AdminSecurityRuleNotAllocateToUser : BusinessException
{
    public AdminSecurityRuleNotAllocateToUser()
        : base()
    {
    }

    public AdminSecurityRuleNotAllocateToUser(string message)
        : base(message)
    {
    }
}
