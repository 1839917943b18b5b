/*
 * Decides which Theme rows the current user may create, read, update, delete or duplicate by
 * returning a FilterNode tree. GetFilterAsync rejects any operation absent from every licence set
 * with an always-false leaf. Otherwise it grants access to admins, or to users who meet the
 * licence minimum and also match at least one rule node. Update is further limited to non-system
 * themes, and Delete to themes that are neither system nor default. GetFilterByRulesAsync supplies
 * the rule part from enabled custom rules plus the default rule types that concern themes, and for
 * Duplicate it calls back into GetFilterAsync for Read.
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
    public sealed class ThemeAccessChecker: AccessCheckerBase<Theme, int>
    {
		private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations =
            new Dictionary<BILicenseTypes, HashSet<AllowOperationType>>
            {
                {
                    BILicenseTypes.BIPro,
                    new HashSet<AllowOperationType>
                    {
						AllowOperationType.Create,
                        AllowOperationType.Read,
                        AllowOperationType.Update,
                        AllowOperationType.Delete,
						AllowOperationType.Duplicate
                    }
                },
                {
                    BILicenseTypes.Viewer,
                    new HashSet<AllowOperationType>
                    {
                        AllowOperationType.Read
                    }
                }
            };

        protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } =
            allowedOperations;

        protected override ResourceType ResourceType { get; } =
            ResourceType.Theme;

        public ThemeAccessChecker(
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

        public override async Task<FilterNode<Theme>> GetFilterAsync(AllowOperationType accessOperation)
        {
            // Disposed when the method returns, so the scope spans the whole filter build,
            // including the rule lookups awaited below.
            using var tScope = TraceLogger.DeriveTraceEventsLogScope(nameof(ThemeAccessChecker) + "." + nameof(GetFilterAsync));

            if (!IsAllowedOperation(accessOperation))
            {
                return Leaf(AccessChecker.OperationNotAllowed, x => false);
            }

            var user = await CurrentScopeUserInfo.GetInfoAsync();
            // The admin and licence leaves ignore the entity and test the user captured here, so
            // their result is the same for every row.
            var filterForAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);
            // Read is the only operation in the Viewer set, so it needs just a licence other than
            // None; every other operation needs BIPro or BIProSites. For example, a Viewer asking
            // for Update fails this leaf and can pass only through the admin leaf.
            var filterForLicense = allowedOperations[BILicenseTypes.Viewer].Contains(accessOperation)
                ? Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.None)
                : Leaf(AccessChecker.MinimumProLicense, x => user.LicenseType == BILicenseTypes.BIPro || user.LicenseType == BILicenseTypes.BIProSites);
            var filterForRules = await GetFilterByRulesAsync(accessOperation);
            var nonSystemThemes = Leaf(AccessChecker.NonSystemTheme, x => x.IsSystem == false);
            var notDefaultTheme = Leaf(AccessChecker.ThemeNotDefault, x => x.IsDefault == false);
            
            // Admins skip the licence and rule checks, but the Update and Delete restrictions
            // below are ANDed onto the whole expression, so they bind admins too.
            var filter = filterForAdmin | (filterForLicense & filterForRules);

            switch (accessOperation)
            {
                case AllowOperationType.Update:
                    filter &= nonSystemThemes;
                    break;
                case AllowOperationType.Delete:
                    filter &= nonSystemThemes & notDefaultTheme;
                    break;
            }

            return Or(string.Format(AccessChecker.AccessForOperation, accessOperation), new[] { filter })
                .Cached();
        }

        private async Task<FilterNode<Theme>> GetFilterByRulesAsync(AllowOperationType accessOperation)
        {
            var user = await CurrentScopeUserInfo.GetInfoAsync();
            var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
            var defaultRules = await GetEnabledDefaultRulesAsync();

            var rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, user.UserId);

            foreach (var defaultRule in defaultRules)
            {
                // Any default rule type not listed here throws NotImplementedException, so a new
                // type needs a case in this switch even if it is to be ignored.
                switch (defaultRule.GetDefaultRuleType())
                {
                    case SecurityRuleExtensions.DefaultSecurityRuleType.DublicateThemes:
                        if (accessOperation == AllowOperationType.Duplicate)
                        {
                            // Duplicating is allowed wherever the user could read the theme; the
                            // nested call asks for Read, which takes no DublicateThemes branch, so
                            // the recursion stops after one level.
                            var viewThemesFilter = await GetFilterAsync(AllowOperationType.Read);
                            rulesFilters.Add(Or(defaultRule, accessOperation, new[] { viewThemesFilter }));
                        }
                        break;
                    case SecurityRuleExtensions.DefaultSecurityRuleType.ReadAllThemes:
                        if (accessOperation == AllowOperationType.Read)
                        {
                            rulesFilters.Add(Leaf(defaultRule, accessOperation, x => true));
                        }
                        break;
                    case SecurityRuleExtensions.DefaultSecurityRuleType.CreateTheme:
                        if (accessOperation == AllowOperationType.Create)
                        {
                            rulesFilters.Add(Leaf(defaultRule, accessOperation, x => true));
                        }
                        break;
                    case SecurityRuleExtensions.DefaultSecurityRuleType.Owner:
                        // Owner limits access to themes whose OwnerId equals the current user, and
                        // applies only when the operation passes IsRUD.
                        if (accessOperation.IsRUD())
                        {
                            rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                        }
                        break;
                    case SecurityRuleExtensions.DefaultSecurityRuleType.OwnerPublishDuplicate:
                        if (accessOperation == AllowOperationType.Duplicate)
                        {
                            rulesFilters.Add(Leaf(defaultRule, accessOperation, x => x.OwnerId == user.UserId));
                        }
                        break;
                    // These default rule types are accepted but add no node for themes.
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
                        throw new NotImplementedException($"Access check for default rule: {defaultRule.Name} is not implemented");
                }
            }

            // If no custom or default rule applied, this Or is built with no children.
            return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), rulesFilters.ToArray());
        }
    }
}
