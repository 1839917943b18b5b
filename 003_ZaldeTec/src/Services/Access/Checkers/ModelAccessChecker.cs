/*
 * Builds the access filter for ModelApplication rows, judging each model largely by the directory
 * it sits in. GetFilterAsync requires admin or licence-plus-rules, then limits every allowed
 * operation to models in shared directories or in unlocked personal directories the user owns.
 * GetFilterByRulesAsync adds default-rule leaves on the model and its directory. For Create it
 * delegates to DirectoryAccessChecker, reusing that checker's Create filter through the model's
 * Directory navigation.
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


public sealed class ModelAccessChecker : AccessCheckerBase<ModelApplication, int>
{
    /// <summary>
    /// Delete, Move and Publish are absent here. Only Create sits in the Basic set, which selects
    /// the base-licence leaf in GetFilterAsync.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations = new()
    {
        // The full set holds every operation the callers check (IsAllowedOperation reads it); Read and Update
        // (ModelsApiController, ModelService) take the admin-or-licence-and-rules path within the directory condition.
        [BILicenseTypes.PIXBIPRORENEWER] = new() { AllowOperationType.Create, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Duplicate },
        [BILicenseTypes.Basic] = new() { AllowOperationType.Create },
    };
    
    /// <summary>
    /// Used only when a Directory default rule is evaluated for Create, to reuse the directory
    /// Create filter.
    /// </summary>
    private readonly DirectoryAccessChecker _directoryChecker;
    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } = 
        allowedOperations;
    protected override ResourceType ResourceType { get; } = ResourceType.Model;

    public ModelAccessChecker(ICachedCurrentScopeUserInfo currentScopeUserInfo, 
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        DirectoryAccessChecker directoryAccessChecker, 
        ITraceEventsLogger<TraceEventsLog> traceLogger
    ) : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory,traceLogger)
    {
        _directoryChecker = directoryAccessChecker;
    }

    public override async Task<FilterNode<ModelApplication>> GetFilterAsync(AllowOperationType accessOperation)
    {
        using var tScope = TraceLogger.DeriveTraceEventsLogScope(nameof(ModelAccessChecker) + "." + nameof(GetFilterAsync));
        // Returned for rejected operations; its predicate is false for every model.
        var noAccess = Leaf(AccessChecker.OperationNotAllowed, x => false);
        if (!IsAllowedOperation(accessOperation))
        {
            return noAccess;
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();
        var isPersonalDirectory = Leaf(AccessChecker.PersonalDirectory, x => x.Directory.DirectoryType == DirectoryType.Personal);
        var isOwnerDirectory = Leaf(AccessChecker.DirectoryOwner, x => x.Directory.OwnerId == user.UserId);
        // The admin leaf and the licence leaf below read only this user's data, so each is the
        // same for every row. Only Create needs just a non-free licence; the other operations need
        // PIXBIPRO or PIXBIPRORENEWER.
        var isAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);

        // if user have base license then he can perform certain operations for models
        var hasLicense = allowedOperations[BILicenseTypes.Basic].Contains(accessOperation) 
            ? Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.FreeVersion) 
            : Leaf(AccessChecker.MinimumProLicense, x => user.LicenseType == BILicenseTypes.PIXBIPRO || user.LicenseType == BILicenseTypes.PIXBIPRORENEWER);

        var filterByRules = await GetFilterByRulesAsync(accessOperation);
        
        var sharedDirectory = Leaf(AccessChecker.SharedDirectory, x => x.Directory.DirectoryType == DirectoryType.Shared);
        var unlockedDirectory = Leaf(AccessChecker.UnlockedDirectory, x => !x.Directory.Locked);
        // & binds tighter than |, giving admin OR (licence AND rules).
        var adminAndUser =  isAdmin | hasLicense & filterByRules;
        // Unlike the directory checker, the directory condition is ANDed for every operation and
        // wraps the admin branch too. An admin updating a model in a locked personal directory
        // they own is denied, while a Basic-licensed user creating a model in a shared directory
        // passes if a rule matches.
        adminAndUser &= sharedDirectory | isPersonalDirectory & isOwnerDirectory & unlockedDirectory;

        // Labelled with the operation name and cached, like the directory filter.
        return 
            Or(string.Format(AccessChecker.AccessForOperation, accessOperation), 
                adminAndUser)
            .Cached();
    }

    /// <summary>
    /// Follows the same structure as the directory version, but the default rules test the model
    /// and its directory, and the Directory rule pulls in the directory checker.
    /// </summary>
    private async Task<FilterNode<ModelApplication>> GetFilterByRulesAsync(AllowOperationType accessOperation)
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
                    // Owner compares the model's own OwnerId, not the directory's, and only where
                    // IsRUD holds.
                    if(accessOperation.IsRUD())
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                    // Added for every operation with no operation check. It matches models whose
                    // directory is personal and owned by the user.
                    rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.Directory.OwnerId == user.UserId && x.Directory.DirectoryType == DirectoryType.Personal));
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.Directory:
                    // Only for Create: the model's directory must pass DirectoryAccessChecker's
                    // Create filter, so model creation follows the directory creation rules.
                    if(accessOperation == AllowOperationType.Create)
                    {
                        var hasDirectoryAccessFilter =
                            (await _directoryChecker.GetFilterAsync(AllowOperationType.Create)).GetExpression();
                        // TransformTo is given x => x.Directory so the directory expression is
                        // applied to each model's Directory.
                        var hasDirectoryAccess = hasDirectoryAccessFilter.TransformTo<Directory, ModelApplication>(x => x.Directory);
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, hasDirectoryAccess));
                    }
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSet:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSources:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ExportData:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                    // These types add nothing to model filters, including OwnerPublishDuplicate,
                    // which the directory checker uses for Publish.
                    break;
                default:
                    // Unlisted rule types throw, which aborts the filter build.
                    throw new NotImplementedException(
                        $"Access check for default rule: {defaultRule.Name} is not implemented");
            }
        }

        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), 
            rulesFilters.ToArray());
    }
}
