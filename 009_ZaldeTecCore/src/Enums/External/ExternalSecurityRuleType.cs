using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External
{
    /// <summary>
    /// There are no explicit values: Default is 0 and Custom 1 by position, so adding a member
    /// before Custom changes its number.
    /// </summary>
    public enum ExternalSecurityRuleType
    {
        /// <summary>
        /// Default RLS ruleset for applications and dashboards separately for each user.
        /// </summary>
        [Description("Default")]
        Default,

        /// <summary>
        /// Advanced custom RLS ruleset for absolutely any case of necessary data security and detailed data sets. Its action does not extend to dashboards, only applications sharing.
        /// </summary>
        [Description("Custom")]
        Custom
    }
}
