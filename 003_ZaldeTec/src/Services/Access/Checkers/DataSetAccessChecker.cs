/*
 * Builds the row-level access filter that decides which DataSet records the current user may
 * create, read, update, delete or duplicate. GetFilterAsync first rejects operations that
 * AllowedOperations does not permit. Otherwise it combines an admin check with a license check and
 * a rules node. GetFilterByRulesAsync builds that rules node from the user's enabled custom rules
 * plus the default rules that apply to DataSets. For published-app reads, it reuses the Read
 * filter from ApplicationAccessChecker.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using QLicenseCore;

namespace ZaldeTec.Services.Access.Checkers;

public sealed class DataSetAccessChecker : AccessCheckerBase<DataSet, int>
{
    /// <summary>
    /// Operation sets per license type, exposed to the base class through AllowedOperations. The
    /// MicroBase set is also read directly to decide which license leaf GetFilterAsync uses.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations =
        new Dictionary<BILicenseTypes, HashSet<AllowOperationType>>
        {
            [BILicenseTypes.Pro] =
            [
                AllowOperationType.Create, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Delete,
                AllowOperationType.Duplicate
            ],
            [BILicenseTypes.MicroBase] = [AllowOperationType.Read]
        };

    /// <summary>
    /// Used only for the ReadAllDatasetsInPublishedApp default rule, to reuse the application Read
    /// filter.
    /// </summary>
    private readonly ApplicationAccessChecker _applicationAccessChecker;

    public DataSetAccessChecker(
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ApplicationAccessChecker applicationAccessChecker,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
        : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory, traceLogger)
    {
        _applicationAccessChecker = applicationAccessChecker;
    }

    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } =
        allowedOperations;

    protected override ResourceType ResourceType { get; } = ResourceType.DataSet;

    public override async Task<FilterNode<DataSet>> GetFilterAsync(AllowOperationType accessOperation)
    {
        // The trace scope is disposed when the method returns, so it covers the awaited rule and
        // user lookups below.
        using var _ = TraceLogger.DeriveTraceEventsLogScope($"{nameof(DataSetAccessChecker)}.{nameof(GetFilterAsync)}");

        if (!IsAllowedOperation(accessOperation))
        {
            // An operation the license table rejects short-circuits to an always-false leaf before
            // any user or rule lookup.
            return Leaf(AccessChecker.OperationNotAllowed, expression: x => false);
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();

        // The user is fetched once and captured by each lambda, so every leaf tests the same user
        // snapshot.
        var isAdmin = Leaf(AccessChecker.Admin, expression: x => user.IsAdmin);
        var whetherLicenseConformityRulesByRuleTypeFilter = await GetFilterByRulesAsync(accessOperation);

        // Operations in the MicroBase set need any license other than None; all others need Pro or
        // Enterprise. For example, Read takes the base branch, while Duplicate requires Pro or
        // Enterprise.
        var whetherLicenseConformityWithOperation = allowedOperations[BILicenseTypes.MicroBase].Contains(accessOperation)
            ? Leaf(AccessChecker.MinimumBaseLicense, expression: x => user.LicenseType != BILicenseTypes.None)
            : Leaf(AccessChecker.MinimumProLicense,
                expression: x => user.LicenseType == BILicenseTypes.Enterprise || user.LicenseType == BILicenseTypes.Pro);

        // The license leaf is joined with & to the rules node, so passing the rules is not enough
        // without the matching license.
        var allowByLicenceAndRulesNode = whetherLicenseConformityWithOperation & whetherLicenseConformityRulesByRuleTypeFilter;

        // The admin leaf is joined with | to the license-and-rules node, so admins are not subject
        // to license or rule checks here.
        var combinedNode = isAdmin | allowByLicenceAndRulesNode;

        // Wrapped in an Or labelled with the operation name and marked Cached before being
        // returned to callers.
        return Or(string.Format(AccessChecker.AccessForOperation, accessOperation), combinedNode).Cached();
    }

    private async Task<FilterNode<DataSet>> GetFilterByRulesAsync(AllowOperationType accessOperation)
    {
        var user = await CurrentScopeUserInfo.GetInfoAsync();

        // Custom rules are looked up per operation, while default rules are fetched without it and
        // filtered by operation in the switch below.
        var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
        var defaultRules = await GetEnabledDefaultRulesAsync();

        //деригируем на фильтры для DataSet
        var rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, user.UserId);

        //прибавляем дефолтные фильтры
        foreach (var defaultRule in defaultRules)
        {
            // Each default rule contributes a node only for the operation it governs. Rule types
            // that belong to other entities add nothing.
            switch (defaultRule.GetDefaultRuleType())
            {
                case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                    // The Owner rule matches DataSets whose OwnerId equals the current user, only
                    // when IsRUD() holds for the operation.
                    if (accessOperation.IsRUD())
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation,
                            expression: x => x.OwnerId == user.UserId));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.Directory:
                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                    if (accessOperation == AllowOperationType.Read)
                    {
                        // Reads the application checker's Read filter, so a DataSet is readable if
                        // any Application linked through ApplicationDataSets passes that filter
                        // (CollectionOperationType.Any).
                        var appFilter = await _applicationAccessChecker.GetFilterAsync(AllowOperationType.Read);
                        var applicationsLinqExpression = appFilter.GetExpression();

                        var isAllowedApplicationNode = Leaf(AccessChecker.ReadApplicationAccess,
                            expression: ExpressionsCombinerHelper.TransformToCollection<Application, DataSet>(applicationsLinqExpression,
                                dataSetFromDashboard => dataSetFromDashboard.ApplicationDataSets.Select(ads => ads.Application),
                                ExpressionsCombinerHelper.CollectionOperationType.Any));

                        rulesFilters.Add(Or(defaultRule, accessOperation, isAllowedApplicationNode));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSet:
                    if (accessOperation == AllowOperationType.Create)
                    {
                        // Create has no existing record to test, so CreateSet grants it with a
                        // constant-true leaf.
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, expression: x => true));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                    // Duplicate is granted only on DataSets the user owns.
                    if (accessOperation == AllowOperationType.Duplicate)
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, expression: x => x.OwnerId == user.UserId));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSources:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ExportData:
                    //права на другие сущности
                    break;

                // Any rule type not listed above throws, so a new DefaultSecurityRuleType value
                // must be added to this switch or every DataSet check will fail.
                default:
                    throw new NotImplementedException(
                        $"Access check for default rule: {defaultRule.Name} is not implemented");
            }
        }

        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation),
            rulesFilters.ToArray());
    }
}
