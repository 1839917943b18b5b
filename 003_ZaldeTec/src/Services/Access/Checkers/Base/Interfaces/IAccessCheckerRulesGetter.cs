using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

/// <summary>
/// Get from database SecurityRules need for access checking
/// </summary>
public interface IAccessCheckerRulesGetter
{
    /// <param name="accessOperation">Access mode for which secure rules is enabled</param>
    /// <param name="resourceType">Resource type for which secure rules is enabled</param>
    /// <returns>Enabled SecureRules based on access mode and resource type</returns>
    Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation, ResourceType resourceType);

    /// <param name="accessOperation">Access mode for which secure rules is enabled</param>
    /// <param name="resourceTypes">Resources type for which secure rules is enabled</param>
    /// <returns>Enabled SecureRules based on access mode and collection of resource types</returns>
    Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation, IEnumerable<ResourceType> resourceTypes);
    
    
    /// <returns>Default Enabled SecureRules</returns>
    Task<IEnumerable<SecurityRule>> GetEnabledDefaultRulesAsync();
}
