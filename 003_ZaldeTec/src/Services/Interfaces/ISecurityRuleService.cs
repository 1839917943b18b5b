/*
 * Declares how security rules become access relationships. Accesses are created from a rule, a new
 * user, a new entity or an application. Default rules are applied and unapplied, rules are
 * exported and imported, and ManageAccessesAsync reacts to changes of users, resources, group
 * memberships and datasets. Several methods take a SaveOption that defaults to NotSave and return
 * the AccessRelationship list they built.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.ViewModels.Application;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ZaldeTec.Services.SecurityRuleService;

namespace ZaldeTec.Services.Interfaces;

public interface ISecurityRuleService
{
    /// <summary>
    /// zaldeTecUsers defaults to null.
    /// </summary>
    Task<List<AccessRelationship>> AddAccesses(
        SecurityRule securityRule,
        HashSet<string> zaldeTecUsers = null,
        SaveOption saveOption = SaveOption.NotSave);

    Task<List<AccessRelationship>> AddAccessesByCreateEntity(
        IResource<int> entity,
        ResourceType resourceType,
        CancellationToken cToken = default);

    Task<List<AccessRelationship>> AddAccessesByCreateUserAsync(
        string id,
        IEnumerable<SecurityRule> customRules = null,
        SaveOption saveOption = SaveOption.NotSave);

    /// <summary>
    /// Takes a set of user strings and returns no list, unlike the AddAccesses methods.
    /// </summary>
    Task AddOrUpdateAccessesByCreateUserLicense(
        HashSet<string> users);

    Task<List<AccessRelationship>> AddAccessesByDefaultRules(
        SecurityRule securityRule);

    Task<List<AccessRelationship>> AddAccessesByDirectoryRuleAsync(
        Application application);

    Task<List<AccessRelationship>> AddAccessByReadAllDashboardsAsync(
        Application application);

    Task<IList<AccessRelationship>> AddAccessesByExportDataRuleAsync(
        Application application);

    /// <summary>
    /// The V2 members are synchronous and receive their lookup data as arguments, such as
    /// accessDict, which maps strings to lists of allowed operations.
    /// </summary>
    List<AccessRelationship> AddAccessesByRuleCreateDashboardsInPubAppV2(
        SecurityRule rule,
        AccessRelationship access,
        Dictionary<string, List<AllowOperationType>> accessDict);

    List<AccessRelationship> AddAccessesByRuleDirectoryV2(
        SecurityRule rule,
        AccessRelationship access,
        AccessCreationByRuleData accessCreationByRuleData);

    /// <summary>
    /// The non-V2 export rule variant is asynchronous and takes only the rule and the access.
    /// </summary>
    Task<List<AccessRelationship>> AddAccessesByRuleExportData(
        SecurityRule rule,
        AccessRelationship access);

    /// <summary>
    /// dashsDict maps each string key to a list of strings and is passed along with the
    /// accessRecords list and accessDict.
    /// </summary>
    List<AccessRelationship> AddAccessesByRuleExportDataV2(
        SecurityRule rule,
        AccessRelationship access,
        List<AccessRecord> accessRecords,
        Dictionary<string, List<AllowOperationType>> accessDict,
        Dictionary<string, List<string>> dashsDict);

    List<AccessRelationship> AddAccessesByRuleReadAllDashboardsInPublishedAppV2(
        SecurityRule rule,
        AccessRelationship access,
        List<AccessRecord> accessRecords,
        Dictionary<string, List<AllowOperationType>> accessDict,
        Dictionary<string, List<string>> dashsDict);

    Task<List<AccessRelationship>> AllRightsToAppInPersonalDirectory(
        IResource<int> entity,
        SecurityRule rule);

    /// <summary>
    /// defaultRuleUpdated defaults to false; accesses arrive as an IList here but as a List in the
    /// V2 variant.
    /// </summary>
    Task<List<AccessRelationship>> ApplyDefaultRulesByCreateAccessAsync(
        IList<AccessRelationship> accesses,
        SaveOption saveOption = SaveOption.NotSave,
        bool defaultRuleUpdated = false);

    Task<List<AccessRelationship>> ApplyDefaultRulesByCreateAccessV2(
        List<AccessRelationship> accesses,
        SaveOption saveOption = SaveOption.NotSave);

    Task<List<AccessRelationship>> ApplyDefaultRulesByCreateUser(
        ZaldeTecUser user,
        SaveOption saveOption = SaveOption.NotSave);

    /// <summary>
    /// Groups access records into a dictionary from resource id strings to sets of user strings;
    /// because each value is a HashSet, a user appears at most once per resource.
    /// </summary>
    Dictionary<string, HashSet<string>> GetResourceIdToUsersDictionary(
        List<AccessRecord> records);

    /// <summary>
    /// Returns an int for the given rule and id string.
    /// </summary>
    Task<int> DeleteAccessesByUserIdAndRuleId(SecurityRule rule, string id);

    /// <summary>
    /// Returns a ValueTask rather than a Task.
    /// </summary>
    ValueTask<int> DeleteTriggeredAccessAsync(SecurityRule securityRule);

    Task ExportRulesAsync(
        ApplicationsExportViewModel applicationsExportView);

    Task<IEnumerable<SecurityRule>> GetAdminRules();

    IEnumerable<SecurityRule> GetDefaultAdminRules();

    Task<List<string>> GetResourceIdsAsync(
        SecurityRule securityRule);

    Task ImportRulesAsync(List<SecurityRule> importedRules);

    void InitDefaultRules();

    /// <summary>
    /// The rule id is nullable.
    /// </summary>
    Task<bool> IsAdminRule(int? id);

    void ResetDefaultAdminRules();

    Task UnApplyDefaultRule(
        SecurityRule securityRule);

    /// <summary>
    /// Takes no arguments and returns an int.
    /// </summary>
    Task<int> UnApplyDefaultRules();

    Task<int> UnApplyRulesByDeleteUser(ZaldeTecUser user);

    Task<List<AccessRelationship>> UpdateAccessesByUpdateUser(string id);

    Task UpdateRules(IResource<int> resource, ResourceType resourceType);

    /// <summary>
    /// The seven ManageAccessesAsync overloads each pair a ChangeType with a subject. The subjects
    /// are a user, a user sequence, a resource, a read-only resource list, a user-group
    /// relationship, a dataset and a sequence of relationships.
    /// </summary>
    Task ManageAccessesAsync(ZaldeTecUser user, ChangeType changeType);

    Task ManageAccessesAsync(IEnumerable<ZaldeTecUser> users, ChangeType changeType);

    Task ManageAccessesAsync(
        IResource<int> resource,
        ChangeType changeType,
        CancellationToken cToken = default);
    
    Task ManageAccessesAsync(
        IReadOnlyList<IResource<int>> resources,
        ChangeType changeType,
        CancellationToken cToken = default);

    /// <summary>
    /// Here the token parameter is named cancellationToken rather than cToken.
    /// </summary>
    Task ManageAccessesAsync(UserGroupRelationship userGroupRelationship, ChangeType changeType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The dataset overload takes no cancellation token.
    /// </summary>
    Task ManageAccessesAsync(ApplicationDataSet dataSet, ChangeType changeType);

    Task ManageAccessesAsync(
        IEnumerable<UserGroupRelationship> userGroupRelationships,
        ChangeType changeType,
        CancellationToken cancellationToken = default);
}
