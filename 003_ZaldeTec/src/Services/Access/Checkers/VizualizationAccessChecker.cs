/*
 * Decides which Visualization rows the current user may create, update or delete by returning a
 * FilterNode tree. The tree has the same shape as the theme one: admin access, or the licence leaf
 * combined with at least one rule node, wrapped in a labelled Or. Read and Duplicate appear in no
 * licence set, so IsAllowedOperation always turns them away with an always-false leaf. Unlike
 * themes, no entity restriction is added per operation, and Owner is the only default rule that
 * produces a node.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Resources.Services;
using QLicenseCore;

namespace ZaldeTec.Services.Access.Checkers
{
    public class VizualizationAccessChecker : AccessCheckerBase<Visualization, int>
    {
		/// <summary>
		/// The Viewer key must stay present even with an empty set, because GetFilterAsync indexes
		/// it directly and would throw KeyNotFoundException without it.
		/// </summary>
		private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations =
            new Dictionary<BILicenseTypes, HashSet<AllowOperationType>>
            {
                {
                    BILicenseTypes.BIPro,
                    new HashSet<AllowOperationType>
                    {
						AllowOperationType.Create,
                        AllowOperationType.Update,
                        AllowOperationType.Delete
                    }
                },
                {
                    BILicenseTypes.Viewer,
                    new HashSet<AllowOperationType>()
                }
            };

        protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } =
            allowedOperations;

        protected override ResourceType ResourceType { get; } =
            ResourceType.Visualization;

        public VizualizationAccessChecker(
            ICachedCurrentScopeUserInfo currentScopeUserInfo,
            IAccessCheckerRulesGetter rulesGetter,
            ResourceQueryFilterFactory resourceQueryFilterFactory,
            ITraceEventsLogger<TraceEventsLog> traceLogger)
            : base(
                currentScopeUserInfo: currentScopeUserInfo,
                rulesGetter: rulesGetter,
                resourceQueryFilterFactory: resourceQueryFilterFactory,
                traceLogger: traceLogger)
        {
        }

        public override async Task<FilterNode<Visualization>> GetFilterAsync(AllowOperationType accessOperation)
        {
            using var tScope = TraceLogger.DeriveTraceEventsLogScope(nameof(VizualizationAccessChecker) + "." + nameof(GetFilterAsync));

            if (!IsAllowedOperation(accessOperation))
            {
                // Returns before the user info is fetched, so a rejected operation causes no user
                // or rule lookup.
                return Leaf(AccessChecker.OperationNotAllowed, x => false);
            }

            var user = await CurrentScopeUserInfo.GetInfoAsync();
            var filterForAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);
            var filterForRules = await GetFilterByRulesAsync(accessOperation);
            // The Viewer set is empty, so this always picks the MinimumProLicense leaf. Every
            // allowed operation needs BIPro or BIProSites, and a user with any other licence gets
            // through only by the admin leaf.
            var filterForLicense = allowedOperations[BILicenseTypes.Viewer].Contains(accessOperation)
                ? Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.None)
                : Leaf(AccessChecker.MinimumProLicense, x => user.LicenseType == BILicenseTypes.BIPro || user.LicenseType == BILicenseTypes.BIProSites);
            // No owner or system check follows, so the rows a non-admin may touch come entirely
            // from filterForRules.
            var filter = filterForAdmin | (filterForLicense & filterForRules);

            return Or(string.Format(AccessChecker.AccessForOperation, accessOperation), new[] { filter })
                .Cached();
        }

        private async Task<FilterNode<Visualization>> GetFilterByRulesAsync(AllowOperationType accessOperation)
        {
            var user = await CurrentScopeUserInfo.GetInfoAsync();
            var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
            var defaultRules = await GetEnabledDefaultRulesAsync();

            var rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, user.UserId);

            foreach (var defaultRule in defaultRules)
            {
                switch (defaultRule.GetDefaultRuleType())
                {
                    // Owner adds a leaf matching OwnerId to the current user when the operation
                    // passes IsRUD; Read never gets here because it is rejected earlier.
                    case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                        if (accessOperation.IsRUD())
                        {
                            rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                        }
                        break;

                    // All these other known default rule types are ignored for visualizations; any
                    // unlisted type still throws below.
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
                    case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                    case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                    case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                        break;
                    default:
                        throw new NotImplementedException($"Access check for default rule: {defaultRule.Name} is not implemented");
                }
            }

            // Custom rules for Create are always-true leaves, so any enabled one lets a Pro user
            // create; without custom rules or a matching Owner rule this Or has no children.
            return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), rulesFilters.ToArray());
        }
    }
}
