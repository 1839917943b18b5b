/*
 * Builds a composable, labelled filter tree that decides which dashboards the current user may
 * read, create, duplicate, update, publish or delete. GetFilterAsync combines several parts: the
 * license gate, where the dashboard's application sits (personal or shared directory, owner,
 * lock), read or update access to that application from ApplicationAccessChecker, and a rules
 * subtree from GetFilterByRulesAsync. GetFilterByRulesAsync turns enabled custom rules and
 * recognised default rule types into leaf filters, sometimes borrowing the application or
 * directory checkers' filters mapped onto the dashboard. Each leaf carries a label so the final
 * tree records why access was granted or refused.
 */
using LinqKit;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using QLicenseCore;
using System.Linq.Expressions;
using static ZaldeTec.Infrastructure.Extensions.SecurityRuleExtensions;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services.Access.Checkers;

public class DashboardAccessChecker : AccessCheckerBase<Dashboard, int>
{
    /// <summary>
    /// Supplies the application-level Read and Update filters, which are remapped onto Dashboard
    /// through d.Application.
    /// </summary>
    private readonly ApplicationAccessChecker _applicationAccessChecker;
    /// <summary>
    /// Supplies the directory filter used by the Directory default rule, remapped through
    /// Application.Directory.
    /// </summary>
    private readonly DirectoryAccessChecker _directoryChecker;
    /// <summary>
    /// Maps each license to the operations it permits. The Base entry is also read directly in
    /// GetFilterAsync to choose which license leaf applies.
    /// </summary>
    private static readonly Dictionary<BILicenseTypes, HashSet<AllowOperationType>> allowedOperations = new()
    {
        [BILicenseTypes.Pro] = [
            AllowOperationType.Create,
            AllowOperationType.Read,
            AllowOperationType.Duplicate,
            AllowOperationType.Update,
            AllowOperationType.Publish,
            AllowOperationType.Delete // checked by DELETE dashboard; decided as Create
        ],
        [BILicenseTypes.Base] = [
            AllowOperationType.Read
        ],
    };

    /// <summary>
    /// Exposes the static table to the base class, which consults it in IsAllowedOperation.
    /// </summary>
    protected override Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; } = allowedOperations;
    protected override ResourceType ResourceType { get; } = ResourceType.Dashboard;

    public DashboardAccessChecker(
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        IAccessCheckerRulesGetter rulesGetter,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ApplicationAccessChecker applicationAccessChecker,
        DirectoryAccessChecker directoryChecker,
        ITraceEventsLogger<TraceEventsLog> traceLogger) : base(currentScopeUserInfo, rulesGetter, resourceQueryFilterFactory, traceLogger)
    {
        _applicationAccessChecker = applicationAccessChecker;
        _directoryChecker = directoryChecker;
    }

    public override async Task<FilterNode<Dashboard>> GetFilterAsync(AllowOperationType accessOperation)
    {
        // The trace scope is disposed when the method returns, closing the timing/log span for
        // this filter build.
        using var tScope = TraceLogger.DeriveTraceEventsLogScope($"{nameof(DashboardAccessChecker)}.{nameof(GetFilterAsync)}");

        if (!IsAllowedOperation(accessOperation))
        {
            // A labelled constant-false leaf, so the tree still records why the operation was
            // rejected.
            return Leaf(AccessChecker.OperationNotAllowed, d => false);
        }

        var user = await CurrentScopeUserInfo.GetInfoAsync();

        // условия для приложения, в котором дашборд был создан

        var applicationFilter = (await _applicationAccessChecker.GetFilterAsync(AllowOperationType.Read))
            .GetExpression()
            .TransformTo<Application, Dashboard>(d => d.Application);

        // Leaf wraps the remapped expression with a label; the same node is reused across the
        // operation cases below.
        var hasAccessByReadApp = Leaf(AccessChecker.ReadApplicationAccess, applicationFilter);

        // условия для директории, в которой лежит дашборд

        var isSharedDirectory = Leaf(AccessChecker.SharedDirectory, x => x.Application.Directory.DirectoryType == DirectoryType.Shared);
        var isPersonalDirectory = Leaf(AccessChecker.PersonalDirectory, x => x.Application.Directory.DirectoryType == DirectoryType.Personal);
        var isOwnerDirectory = Leaf(AccessChecker.DirectoryOwner, x => x.Application.Directory.OwnerId == user.UserId);
        var notLockedDirectory = Leaf(AccessChecker.UnlockedDirectory, x => !x.Application.Directory.Locked);
        // This expression ignores the dashboard, so it is a constant true or false for the whole
        // query, depending on the current user.
        var isAdmin = Leaf(AccessChecker.Admin, x => user.IsAdmin);

        // Only Read is in the Base set, so Read asks for any license other than Standart. Every
        // other operation requires Pro or MeetupManager.
        var hasLicense = allowedOperations[BILicenseTypes.Base].Contains(accessOperation) ?
            Leaf(AccessChecker.MinimumBaseLicense, x => user.LicenseType != BILicenseTypes.Standart) :
            Leaf(AccessChecker.MinimumProLicense, x => user.LicenseType == BILicenseTypes.Pro || user.LicenseType == BILicenseTypes.MeetupManager);

        // Computed once for the requested operation and shared by the Read, Create, Duplicate,
        // Delete and Update branches.
        var byRules = await GetFilterByRulesAsync(accessOperation);

        // условия для доступа к дашборду

        var access = isPersonalDirectory & isOwnerDirectory & notLockedDirectory;

        // Operations not handled below keep only the personal-directory access built just above.
        switch (accessOperation)
        {
            case AllowOperationType.Read:
                // For an admin, the personal-directory condition is replaced outright, not
                // widened, so read access no longer depends on directory, application or rules.
                if (user.IsAdmin)
                {
                    access = isAdmin; // админ видит все дашборды из любых директорий и приложений
                }
                else
                {
                    var isPublicDashboard = Leaf(AccessChecker.PublicDashboard, x => x.IsPublic); // дашборд является публичным
                    var isDashboardOwner = Leaf(AccessChecker.Owner, x => x.OwnerId == user.UserId);

                    access |= isPublicDashboard; // публичный дашборд
                    access |= isDashboardOwner; // автор дашборда

                    // Whichever of the three ways matched, non-admins also need read access to the
                    // application and at least one matching rule.
                    access &= hasAccessByReadApp & byRules;
                }

                break;

            case AllowOperationType.Create:
            case AllowOperationType.Duplicate:
            case AllowOperationType.Delete:
                // Because & binds tighter than |, this reads isShared & (isAdmin | (license &
                // rules & readApp)). Example: a non-admin Pro user deleting in a shared directory
                // needs a rule and app read access, while in their own unlocked personal directory
                // the base condition alone suffices.
                access |= isSharedDirectory & (isAdmin | hasLicense & byRules & hasAccessByReadApp);
                break;

            case AllowOperationType.Publish:
                // Rules subtree evaluated for the Publish operation.
                var isDuplicateRule = await GetFilterByRulesAsync(AllowOperationType.Publish); // правило для Duplicate позволяет переносить дашборды в любые приложения

                access |= isSharedDirectory & (isAdmin | hasLicense & isDuplicateRule & hasAccessByReadApp);
                break;

            case AllowOperationType.Update:
                // Update additionally requires update access to the owning application, not just
                // read access.
                var isUpdateAppFilter = (await _applicationAccessChecker.GetFilterAsync(AllowOperationType.Update))
                    .GetExpression()
                    .TransformTo<Application, Dashboard>(d => d.Application);

                var hasUpdateAccessByReadApp = Leaf(AccessChecker.UpdateApplicationAccess, isUpdateAppFilter);

                access |= isSharedDirectory & (isAdmin | hasLicense & byRules & hasAccessByReadApp & hasUpdateAccessByReadApp);
                break;
        }

        // Wraps the result in a single labelled Or node naming the operation, then calls Cached on
        // the finished tree.
        return Or(
            string.Format(AccessChecker.AccessForOperation, accessOperation),
            access
            ).Cached();
    }

    /// <summary>
    /// Produces an Or over every rule-derived leaf for the operation: custom rules first, then
    /// applicable default rules in the order returned.
    /// </summary>
    private async Task<FilterNode<Dashboard>> GetFilterByRulesAsync(AllowOperationType accessOperation)
    {
        var user = await CurrentScopeUserInfo.GetInfoAsync();

        // Custom rules are fetched per operation; default rules are fetched once and filtered by
        // type and operation in the loop.
        var securityRules = await GetEnabledCustomRulesAsync(accessOperation);
        var defaultSecurityRules = await GetEnabledDefaultRulesAsync();

        // The user id is passed so custom rules can reference the current user; the list is then
        // extended in place.
        List<FilterNode<Dashboard>> rulesFilters = CreateFiltersFromCustomRules(securityRules, accessOperation, userId: user.UserId);

        foreach (var rule in defaultSecurityRules)
        {
            var ruleType = rule.GetDefaultRuleType();
            switch (ruleType)
            {
                case DefaultSecurityRuleType.Owner:
                    // The Owner default rule grants only the operations for which IsRUD is true,
                    // matching dashboards the user owns.
                    if (accessOperation.IsRUD())
                        rulesFilters.Add(Leaf(rule, accessOperation, d => d.OwnerId == user.UserId));
                    break;

                case DefaultSecurityRuleType.OwnerPublishDuplicate:
                    // This rule type contributes only to Publish, again restricted to the user's
                    // own dashboards.
                    if (accessOperation == AllowOperationType.Publish)
                        rulesFilters.Add(Leaf(rule, accessOperation, d => d.OwnerId == user.UserId));
                    break;

                // тут руководствуемся дефолтным доступом к дашбордам в приложении. Если мы можем создавать дашборды в приложении, то мы можем создавать их в директории
                case DefaultSecurityRuleType.CreateDashboardsInPublishedApp:
                    if (accessOperation == AllowOperationType.Create)
                    {
                        var defaultApplicationAccessFilter = (await _applicationAccessChecker.GetFilterAsync(AllowOperationType.Read))
                            .GetExpression()
                            .TransformTo<Application, Dashboard>(d => d.Application);

                        // A one-element CombineOr, giving the condition that the dashboard is not
                        // public.
                        var publicDashboards = ExpressionsCombinerHelper.CombineOr(new Expression<Func<Dashboard, bool>>[] { x => !x.IsPublic });

                        // Create under this rule covers only non-public dashboards in applications
                        // the user can read.
                        rulesFilters.Add(Leaf(rule, accessOperation, publicDashboards.And(defaultApplicationAccessFilter)));
                    }
                    break;

                case DefaultSecurityRuleType.ReadAllDashboardsInPublishedApp:
                    if (accessOperation == AllowOperationType.Read)
                    {
                        var defaultApplicationAccessFilter = (await _applicationAccessChecker.GetFilterAsync(AllowOperationType.Read))
                            .GetExpression()
                            .TransformTo<Application, Dashboard>(d => d.Application);

                        // Grants read on every dashboard, public or not, in any application the
                        // user can read.
                        rulesFilters.Add(Leaf(rule, accessOperation, defaultApplicationAccessFilter));
                    }

                    break;
                case DefaultSecurityRuleType.Directory:
                    if (accessOperation == AllowOperationType.Read) // берем дефолтный доступ к папке в которой находится катринка
                    {
                        // The directory checker is asked for Read, since this branch runs only
                        // when accessOperation is Read.
                        var directoryFiler = (await _directoryChecker.GetFilterAsync(accessOperation))
                            .GetExpression()
                            .TransformTo<Directory, Dashboard>(x => x.Application.Directory);

                        rulesFilters.Add(Leaf(rule, accessOperation, directoryFiler));
                    }

                    break;

                // These default rule types govern other resources and add no dashboard filter.
                case DefaultSecurityRuleType.DublicateThemes:
                case DefaultSecurityRuleType.ReadAllThemes:
                case DefaultSecurityRuleType.CreateTheme:
                case DefaultSecurityRuleType.CreateApp:
                case DefaultSecurityRuleType.CreateSet:
                case DefaultSecurityRuleType.AllRightsToAppInPersonalDirectory:
                case DefaultSecurityRuleType.CreateSources:
                case DefaultSecurityRuleType.ExportData:
                case DefaultSecurityRuleType.ReadAllDatasetsInPublishedApp:
                    // nothing to do here cause rules for others entity
                    break;

                default:
                    // Any default rule type without a case here fails the whole filter build, so
                    // new rule types must be listed explicitly.
                    throw new NotImplementedException("Access check for default rule: " + rule.Name + " is not implemented");
            }
        }

        // Any single matching leaf satisfies the rules subtree; the label records the operation it
        // was built for.
        return Or(string.Format(AccessChecker.AccessRulesForOperation, accessOperation), rulesFilters.ToArray());
    }
}
