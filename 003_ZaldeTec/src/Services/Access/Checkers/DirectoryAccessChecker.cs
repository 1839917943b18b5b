/*
 * Builds the filter that decides, for each Directory row, whether the current user may perform an
 * operation. GetFilterAsync combines leaves that depend only on the user (admin flag, licence
 * type, active base licence) with row predicates (directory type, owner, lock) and with the rule
 * filter from GetFilterByRulesAsync, then shapes the result by operation. The static
 * allowedOperations map also picks between the base-licence and pro-licence requirement.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using QLicenseCore;

namespace ZaldeTec.Services.Access.Checkers;

/// <summary>
/// Class for checking access of user`s directories.
/// </summary>
public sealed class DirectoryAccessChecker : AccessCheckerBase<Directory, int>
{
    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } = 
        allowedOperations;

    protected override ResourceType ResourceType { get; } = ResourceType.Directory;

    public DirectoryAccessChecker(ICachedCurrentScopeUserInfo currentScopeUserInfo, 
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory, 
        ITraceEventsLogger<TraceEventsLog> traceLogger
    ) : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory, traceLogger)
    {
    }

    public override async Task<FilterNode<Directory>> GetFilterAsync(AllowOperationType accessOperation)
    {
        using var tScope = TraceLogger.DeriveTraceEventsLogScope(nameof(DirectoryAccessChecker) + "." + nameof(GetFilterAsync));
        // Returned for rejected operations: a leaf whose predicate is false for every row, so the
        // query yields nothing.
        var noAccess = Leaf(AccessChecker.OperationNotAllowed, x => false);
        if (!IsAllowedOperation(accessOperation))
        {
            return noAccess;
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();
        var isAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);
        
        // Only Create is in the Basic set. So Create with a Basic licence passes this leaf, while
        // Move with a Basic licence fails it because Move needs PIXBIPRO or PIXBIPRORENEWER.
        var hasLicense = allowedOperations[BILicenseTypes.Basic].Contains(accessOperation) 
            ? Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.FreeVersion) 
            : Leaf(AccessChecker.MinimumProLicense, x => user.LicenseType == BILicenseTypes.PIXBIPRO || user.LicenseType == BILicenseTypes.PIXBIPRORENEWER);
        
        var filterByRules = await GetFilterByRulesAsync(accessOperation);
        var sharedDirectory = Leaf(AccessChecker.SharedDirectory, x => x.DirectoryType == DirectoryType.Shared);
        var personalDirectory = Leaf(AccessChecker.PersonalDirectory, x => x.DirectoryType == DirectoryType.Personal);
        var owner = Leaf(AccessChecker.Owner, x => x.OwnerId == user.UserId);

        // C# binds & tighter than |, so this is admin OR (licence AND rules). Read, Update and
        // Delete match no switch case and use it unchanged.
        var adminAndUser = isAdmin | hasLicense & filterByRules;

        switch (accessOperation)
        {
            case AllowOperationType.Create:
                var unlockedDirectory = Leaf(AccessChecker.UnlockedDirectory, x => !x.Locked);
                // For Create, the admin-or-licence path is limited to shared directories. The
                // personal branch added next is ORed outside it, so an owner of an unlocked
                // personal directory qualifies without the admin, licence or rule condition.
                adminAndUser &= sharedDirectory;
                adminAndUser |= personalDirectory & owner & unlockedDirectory;
                break;
            case AllowOperationType.Duplicate:
            case AllowOperationType.Move:
                // Duplicate and Move are limited to shared directories, so personal ones are
                // excluded for everyone, admins included.
                adminAndUser &= sharedDirectory;
                break;
            case AllowOperationType.Publish:
                var inActiveLicense = Leaf(AccessChecker.InactiveLicense, x => !user.HasActiveBaseLicense);
                // Publish keeps the admin-or-licence condition. Within it, Publish allows shared
                // directories, or personal ones owned by a user who has no active base licence.
                adminAndUser &= sharedDirectory | personalDirectory & owner & inActiveLicense;
                break;
        }

        // Wraps the result in one node labelled with the operation name before caching it.
        return Or(string.Format(AccessChecker.AccessForOperation, accessOperation),
                adminAndUser)
            .Cached();
    }
    
    /// <summary>
    /// Collects the filters from enabled custom rules for this operation and adds one leaf per
    /// applicable default rule. GetFilterAsync ANDs the resulting Or node with the licence leaf.
    /// </summary>
    private async Task<FilterNode<Directory>> GetFilterByRulesAsync(AllowOperationType accessOperation)
    {
        var user = await CurrentScopeUserInfo.GetInfoAsync();
        var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
        var defaultRules = await GetEnabledDefaultRulesAsync();

        var rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, user.UserId);
        
        foreach (var defaultRule in defaultRules)
        {
            switch (defaultRule.GetDefaultRuleType())
            {
                case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                    // The Owner default rule applies only to operations for which IsRUD holds, and
                    // it matches rows owned by the current user.
                    if(accessOperation.IsRUD())
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                    // OwnerPublishDuplicate contributes here only for Publish.
                    if (accessOperation is AllowOperationType.Publish)
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSet:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSources:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ExportData:
                case SecurityRuleExtensions.DefaultSecurityRuleType.Directory:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                    break;
                default:
                    // Any rule type not listed above fails the whole filter build, so a new
                    // DefaultSecurityRuleType value needs a case here.
                    throw new NotImplementedException(
                        $"Access check for default rule: {defaultRule.Name} is not implemented");
            }
        }

        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), 
            rulesFilters.ToArray());
    }

    /// <summary>
    /// The Basic entry holds only Create. GetFilterAsync uses that test to require just a non-free
    /// licence instead of a pro one.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations = new()
    {
        // The full set holds every operation GetFilterAsync handles (IsAllowedOperation reads it); Read, Update
        // and Delete take the admin-or-licence-and-rules path.
        [BILicenseTypes.PIXBIPRORENEWER] = new HashSet<AllowOperationType>
            { AllowOperationType.Create, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Delete, AllowOperationType.Duplicate, AllowOperationType.Move, AllowOperationType.Publish },
        [BILicenseTypes.Basic] = new() { AllowOperationType.Create },
    };
}
