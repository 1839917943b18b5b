/*
 * Builds the row-level access filter for DataSource records. It follows the same
 * admin-or-license-and-rules pattern as the other checkers, with two differences. Update and
 * Delete are additionally restricted to sources whose Category is not DWH. Custom rules are turned
 * into expressions here rather than through a shared helper, with separate handling for Create.
 * Only the Owner and CreateSources default rules contribute nodes; the other listed rule types are
 * ignored.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using QLicenseCore;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.Access.Checkers;

public class DataSourceAccessChecker : AccessCheckerBase<DataSource, int>
{
    /// <summary>
    /// Unlike DataSets, no Duplicate operation is listed for any license type.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations = new()
    {
        [BILicenseTypes.Pro] =
        [
            AllowOperationType.Create, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Delete
        ],
        [BILicenseTypes.MicroBase] =
        [
            AllowOperationType.Read
        ]
    };

    public DataSourceAccessChecker(
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
        : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory, traceLogger)
    {
    }

    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } =
        allowedOperations;

    protected override ResourceType ResourceType { get; } = ResourceType.DataSource;

    public override async Task<FilterNode<DataSource>> GetFilterAsync(AllowOperationType accessOperation)
    {
        using var _ = TraceLogger.DeriveTraceEventsLogScope($"{nameof(DataSourceAccessChecker)}.{nameof(GetFilterAsync)}");

        // A disallowed operation yields an always-false leaf and skips user and rule lookups.
        if (!IsAllowedOperation(accessOperation))
        {
            return Leaf(AccessChecker.OperationNotAllowed, expression: x => false);
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();

        var isAdmin = Leaf(AccessChecker.Admin, expression: x => user.IsAdmin);
        var whetherLicenseConformityRulesByRuleTypeFilter = await GetFilterByRulesAsync(accessOperation);

        // Read, the only MicroBase operation, needs any license other than None. Create, Update
        // and Delete need Pro or Enterprise.
        var whetherLicenseConformityWithOperation = allowedOperations[BILicenseTypes.MicroBase].Contains(accessOperation)
            ? Leaf(AccessChecker.MinimumBaseLicense, expression: x => user.LicenseType != BILicenseTypes.None)
            : Leaf(AccessChecker.MinimumProLicense,
                expression: x => user.LicenseType == BILicenseTypes.Enterprise || user.LicenseType == BILicenseTypes.Pro);

        var allowByLicenceAndRulesNode = whetherLicenseConformityWithOperation & whetherLicenseConformityRulesByRuleTypeFilter;

        // Joins the admin leaf with | to the license-and-rules node.
        var combinedNode = isAdmin | allowByLicenceAndRulesNode ;

        switch (accessOperation)
        {
            case AllowOperationType.Update:
            case AllowOperationType.Delete:
                // The DWH restriction is added with &= after the admin branch is joined in, so it
                // also applies to admins. For example, an admin asking to Delete a DWH-category
                // source gets a node that excludes it.
                var isNonDwhDataSource = Leaf(AccessChecker.NonDwhDataSource, expression: x => x.Category != DataSourceCategory.DWH);
                combinedNode &= isNonDwhDataSource;
                break;
        }

        return Or(string.Format(AccessChecker.AccessForOperation, accessOperation), combinedNode).Cached();
    }

    private async Task<FilterNode<DataSource>> GetFilterByRulesAsync(AllowOperationType accessOperation)
    {
        var user = await CurrentScopeUserInfo.GetInfoAsync();

        var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
        var defaultRules = await GetEnabledDefaultRulesAsync();

        List<FilterNode<DataSource>> rulesFilters = new();

        // On Create, each custom rule keeps only its filters on the "DataSourceType" attribute. A
        // rule with no such filter grants creation unconditionally.
        if (accessOperation == AllowOperationType.Create)
        {
            foreach (var customRule in securityRules)
            {
                var dataSourceTypeFilters = customRule.ResourceFilter.Where(r => r.Attribute == "DataSourceType").ToList();

                if (dataSourceTypeFilters.Any())
                {
                    // Single() requires the factory to yield exactly one filter expression and
                    // throws otherwise.
                    var dataSourceExpression = ResourceQueryFilterFactory.CreateFilter<DataSource>(dataSourceTypeFilters.ToList(), new FilterContext(user.UserId)).GetFilters().Single();
                    rulesFilters.Add(Leaf(customRule, accessOperation, dataSourceExpression));
                }
                else
                {
                    rulesFilters.Add(Leaf(customRule, accessOperation, expression: x => true));
                }
            }
        }
        else
        {
            foreach (var customRule in securityRules)
            {
                // For Read, Update and Delete, the rule's whole ResourceFilter is converted,
                // evaluated in the context of the current user id.
                var dataSourceExpression = ResourceQueryFilterFactory.CreateFilter<DataSource>(customRule.ResourceFilter, new FilterContext(user.UserId)).GetFilters().Single();

                rulesFilters.Add(Leaf(customRule, accessOperation, dataSourceExpression));
            }
        }

        //прибавляем дефолтные фильтры
        foreach (var defaultRule in defaultRules)
        {
            switch (defaultRule.GetDefaultRuleType())
            {
                case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                    // Owner grants access to the user's own sources only when IsRUD() holds for
                    // the operation.
                    if (accessOperation.IsRUD())
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation,
                            expression: x => x.OwnerId == user.UserId));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSources:
                    // CreateSources grants Create through a constant-true leaf, since there is no
                    // existing record to match.
                    if (accessOperation == AllowOperationType.Create)
                    {
                        rulesFilters.Add(Leaf(defaultRule, accessOperation, expression: x => true));
                    }

                    break;
                case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateSet:
                case SecurityRuleExtensions.DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ExportData:
                case SecurityRuleExtensions.DefaultSecurityRuleType.Directory:
                case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                    //права на другие сущности
                    break;

                // Rule types missing from this switch throw, so each new default rule type must be
                // listed here.
                default:
                    throw new NotImplementedException(
                        $"Access check for default rule: {defaultRule.Name} is not implemented");
            }
        }

        // All custom and default rule nodes are combined under one Or labelled with the operation.
        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation),
            rulesFilters.ToArray());
    }
}
