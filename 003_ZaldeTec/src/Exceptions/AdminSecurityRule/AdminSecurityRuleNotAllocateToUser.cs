using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.AdminSecurityRule
{
    /// <summary>
    /// Исключение, возникающее если Security Rule не совпадает ни с одним From или To назначенного пользователя.
    /// </summary>
    public sealed class AdminSecurityRuleNotAllocateToUser : BusinessException
    {
        /// <summary>
        /// There is no inner-exception overload and no localization key, so only message text is
        /// carried.
        /// </summary>
        public AdminSecurityRuleNotAllocateToUser() { }

        public AdminSecurityRuleNotAllocateToUser(string message) : base(message) { }
    }
}
