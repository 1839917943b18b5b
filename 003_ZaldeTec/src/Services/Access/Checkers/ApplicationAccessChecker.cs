/*
 * Builds the access filter tree that decides which applications the current user may act on for a
 * given operation. GetFilterAsync rejects disallowed operations first. It then combines admin
 * status, license level and a rule-derived subtree, and narrows the result by directory conditions
 * that depend on the operation. GetFilterByRulesAsync turns enabled custom and default rules into
 * leaves joined by OR, and takes directory read checks from DirectoryAccessChecker. The final tree
 * is wrapped in a labelled OR node and cached.
 */
using System.Linq.Expressions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using QLicenseCore;
using static ZaldeTec.Services.Access.Checkers.Base.FilterNodes.FilterNodeExtensions;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Services.Access.Checkers;

public sealed class ApplicationAccessChecker : AccessCheckerBase<Application, int>
{
    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } =
        allowedOperations;

    protected override ResourceType ResourceType { get; } = ResourceType.Application;

    public ApplicationAccessChecker(
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        DirectoryAccessChecker directoryChecker,
        Core.QueryLogs.ITraceEventsLogger<Core.QueryLogs.TraceEventsLog> traceLogger)
        : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory, traceLogger) =>
        _directoryChecker = directoryChecker;

    public override async Task<FilterNode<Application>> GetFilterAsync(AllowOperationType accessOperation)
    {
        using var tScope = TraceLogger.DeriveTraceEventsLogScope("ApplicationAccessChecker.GetFilterAsync");
        
        var noAccessFilter =
            Leaf(AccessChecker.OperationNotAllowed, x => false);

        // When the base check rejects the operation, the no-access leaf is returned before any
        // user info is loaded.
        if (!IsAllowedOperation(accessOperation))
        {
            return noAccessFilter;
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();

        var isPersonalDirectory = Leaf(AccessChecker.PersonalDirectory,
            x => x.Directory.DirectoryType == DirectoryType.Personal);

        var isOwnerDirectory = Leaf(AccessChecker.DirectoryOwner, x => x.Directory.OwnerId == user.UserId);

        // This leaf ignores the entity, so it is true for every application when the user is an
        // admin and false for all of them otherwise.
        var isAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);

        // Operations in the Base set (Read, Export) need any license other than None; every other
        // operation needs Pro or Trial. For example, Update by a Base-licensed user makes this
        // leaf false, so only isAdmin can pass.
        var hasLicense = allowedOperations[BILicenseTypes.Base].Contains(accessOperation)
            ? Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.None)
            : Leaf(AccessChecker.MinimumProLicense, x => (user.LicenseType == BILicenseTypes.Pro ||
                                                          user.LicenseType == BILicenseTypes.Trial));

        var byRules = await GetFilterByRulesAsync(accessOperation);
        // C# precedence binds & before | even for overloaded operators, so this reads as admin OR
        // (license AND rules).
        var filter = isAdmin | hasLicense & byRules;

        switch (accessOperation)
        {
            case AllowOperationType.Create:
                // The directory condition is ANDed onto the whole filter, so admins too can create
                // only in a personal directory they own.
                filter &= isPersonalDirectory & isOwnerDirectory;
                break;
            case AllowOperationType.Update:
            case AllowOperationType.Delete:
            case AllowOperationType.Read:

                var isSharedDirectory = Leaf(AccessChecker.SharedDirectory,
                    x => x.Directory.DirectoryType == DirectoryType.Shared);
                
                var isUnlockedDirectory = Leaf(AccessChecker.UnlockedDirectory,
                    x => !x.Directory.Locked);
                
                // Read this as shared OR (personal AND owned AND unlocked). Example: a locked
                // personal directory owned by the user fails, since it is not shared either.
                filter &= isSharedDirectory | isPersonalDirectory & isOwnerDirectory & isUnlockedDirectory;
                break;
            
            case AllowOperationType.Publish:
            case AllowOperationType.Export:
                // Publish and Export replace the filter rather than narrowing it. They
                // additionally require the Read rules to pass and apply no directory condition.
                var isReadAccessAllowedFilter = await GetFilterByRulesAsync(AllowOperationType.Read);
                filter = isAdmin | hasLicense & byRules & isReadAccessAllowedFilter;
                break;
        }


        // The single-child OR only adds a label naming the operation; Cached is applied to that
        // node.
        return Or(
                string.Format(AccessChecker.AccessForOperation, accessOperation),
                filter)
            .Cached();
    }

    private async Task<FilterNode<Application>> GetFilterByRulesAsync(AllowOperationType accessOperation)
    {
        var user = await CurrentScopeUserInfo.GetInfoAsync();

        // Custom rules depend on the operation, while the default rules are fetched regardless of
        // it and filtered case by case below.
        var securityRules = await GetEnabledCustomRulesAsync(accessOperation);

        var defaultRules = await GetEnabledDefaultRulesAsync();

        var rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, user.UserId);

        foreach (var defaultRule in defaultRules)
        {
            switch (defaultRule.GetDefaultRuleType())
            {
                case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSet:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSources:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                    // Mas nao se aplica em app
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                    // Ownership of the application itself grants the operation only when IsRUD
                    // holds for it.
                    if (accessOperation.IsRUD())
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                    if (accessOperation is AllowOperationType.Duplicate or AllowOperationType.Publish)
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateApp:
                    if (accessOperation == AllowOperationType.Create)
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation,
                            x => x.Directory.OwnerId == user.UserId &&
                                 x.Directory.DirectoryType == DirectoryType.Personal));
                    }

                    break;
                // Unlike the other cases, this one adds its leaf for every operation.
                case SecurityRuleExtensions.DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                    rulesFilters.Add(Leaf(defaultRule, accessOperation,
                        x => x.Directory.OwnerId == user.UserId && x.Directory.DirectoryType == DirectoryType.Personal));
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.Directory:
                    if (accessOperation is AllowOperationType.Read)
                    {
                        // Directory read access is taken from DirectoryAccessChecker and rewritten
                        // with TransformTo so it applies to Application.Directory.
                        var directoryFilter = await _directoryChecker.GetFilterAsync(AllowOperationType.Read);

                        var directoryReadAccessExpression = ExpressionsCombinerHelper
                            .TransformTo(directoryFilter.GetExpression(), (Application x) => x.Directory);

                        rulesFilters.Add(Leaf(defaultRule, accessOperation,
                            directoryReadAccessExpression));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.ExportData:
                    if (accessOperation == AllowOperationType.Export)
                    {
                        // This recurses into GetFilterAsync for Read. That inner call reaches this
                        // method with Read, where the ExportData branch does not fire, so the
                        // recursion stops after one level.
                        rulesFilters.Add(Leaf(defaultRule, accessOperation,
                            (await GetFilterAsync(AllowOperationType.Read)).GetExpression()));
                    }
                    
                    break;
                default:
                    // Any default rule type not listed above throws, so a new rule type must get a
                    // case here before it is enabled.
                    throw new NotImplementedException($"Access check for default rule: {defaultRule.Name} is not implemented");
            }
        }

        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), rulesFilters.ToArray());
    }

    private readonly DirectoryAccessChecker _directoryChecker;

    /// <summary>
    /// Pro allows all seven operations and Base only Read and Export. No other license type has an
    /// entry in this table.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations = new()
    {
        {
            BILicenseTypes.Pro,
            new HashSet<AllowOperationType>()
            {
                AllowOperationType.Create, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Delete,
                AllowOperationType.Duplicate, AllowOperationType.Publish, AllowOperationType.Export
            }
        },
        {
            BILicenseTypes.Base,
            new HashSet<AllowOperationType>()
            {
                AllowOperationType.Read, AllowOperationType.Export
            }
        }
    };
}
