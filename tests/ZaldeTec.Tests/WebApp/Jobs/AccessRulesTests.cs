/*
 * Drives the rule, admin rule, restriction and sharing controllers directly inside server scopes,
 * then reads the database to check what each call stored or refused. Scopes without a user name
 * act as "admin", as the CreatedBy checks show. Applications and dashboards come from the shared
 * helper before the test's own scope opens, because a new scope's HttpContext replaces the one
 * before. Tests in the "Server" collection share one database. Each test therefore finds its rows
 * by a name that begins with "Rules job" and is unique to that test.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.AdminApi;
using ZaldeTec.ApiControllers.Rules;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.AdminSecurityRules;
using ZaldeTec.ViewModels.Restrictions;
using ZaldeTec.ViewModels.Rule;
using ZaldeTec.ViewModels.SharedResource;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Access rules, restrictions, sharing: RulesApiController (rule, rules/list), AdminSecurityRulesApiController
/// (admin/access-rule), RestrictionsApiController (restriction), SharedResourcesApiController (shared).
/// </summary>
[Collection("Server")]
public class AccessRulesTests(ServerFixture server)
{
    /// <summary>An application in the admin's personal folder with one dashboard (<see cref="ApplicationsTests"/>); called before the
    /// test makes its own scope, as a new scope's HttpContext replaces the one before.</summary>
    internal static async Task<(Guid AppId, int DashboardId)> CreateApplicationWithDashboardAsync(ServerFixture server, string name)
    {
        // Each helper call opens and disposes its own scope, so the caller's scope has to be
        // opened afterwards.
        var appId = await ApplicationsTests.CreateApplicationAsync(server, name);
        return (appId, await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, name + " board"));
    }

    /// <summary>
    /// Returns a new list on each call, so no two requests share or alter one filter list. The "*"
    /// value on Id is the filter these tests use to mean every user.
    /// </summary>
    private static List<SecurityFilter> Everyone() =>
        [new SecurityFilter { Attribute = "Id", FilterType = FilterType.@in, Values = ["*"] }];

    [Fact]
    public async Task A_rule_is_created_and_listed_and_a_second_rule_of_the_same_name_is_refused()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<RulesApiController>(scope);
        // This one request object is sent twice: once to create the rule and once to prove that a
        // second rule with the same name is refused.
        var input = new RuleRequestModel
        {
            Name = "Rules job: read apps",
            Description = "everyone reads every application",
            IsEnabled = true,
            ResourceType = ResourceType.Application,
            ResourceFilter = [new SecurityFilter { Attribute = "Id", FilterType = FilterType.@in, Values = ["*"] }],
            UserFilter = Everyone(),
            Modifiers = [AllowOperationType.Read],
        };
        // Read turns the action result, together with the status set on the controller's Response,
        // into a status code and a JSON body. The body is used as the failure message so a refusal
        // shows its reason.
        var (status, body) = JobControllers.Read(await controller.AddSecurityRuleAsync(input), controller.Response);
        Assert.True(status == 200, body.ToString());
        // AsNoTracking makes the query read the stored row from the database rather than an entity
        // the context already tracks.
        var rule = await db.SecurityRules.AsNoTracking().SingleAsync(r => r.Name == "Rules job: read apps");
        Assert.Equal(SecurityRuleType.Custom, rule.SecurityRuleType);
        Assert.Equal([AllowOperationType.Read], rule.AllowOperations);

        (status, body) = JobControllers.Read(await controller.GetRulePageAsync(
            new SecurityRulePageRequest(1, 100, "Rules job", null, null)), controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Rules job: read apps", body.ToString());

        // A fresh controller for the second call, so the status read from its Response belongs to
        // that call alone.
        controller = JobControllers.Create<RulesApiController>(scope);
        (status, body) = JobControllers.Read(await controller.AddSecurityRuleAsync(input), controller.Response);
        Assert.Equal(400, status);
        // The count stays at one, which shows that the refused duplicate wrote nothing.
        Assert.Equal(1, await db.SecurityRules.CountAsync(r => r.Name == "Rules job: read apps"));
    }

    [Fact]
    public async Task A_user_without_admin_rights_may_not_create_rules()
    {
        // The setup scope is disposed before the user's own scope opens, in line with one
        // HttpContext per scope.
        await using (var setup = await server.CreateScopeAsync())
        {
            var users = setup.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<ZaldeTec.Database.Entities.Identity.ZaldeTecUser>>();
            // The database outlives a single run, so the user is only created when it is missing.
            // Without this check a rerun would fail on the duplicate user name.
            if (await users.FindByNameAsync("rules-job-plain") is null)
                Assert.True((await users.CreateAsync(new ZaldeTec.Database.Entities.Identity.ZaldeTecUser("rules-job-plain")
                    { DisplayName = "plain", Email = "plain@rules.job", IsActive = true }, "Plain1Password@")).Succeeded);
        }
        // This scope acts as the plain user, so both controllers below check that user's rights
        // instead of the admin's.
        await using var scope = await server.CreateScopeAsync("rules-job-plain");
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var rules = JobControllers.Create<RulesApiController>(scope);
        Assert.Equal(403, JobControllers.Read(await rules.AddSecurityRuleAsync(new RuleRequestModel
        {
            Name = "Rules job: not mine", ResourceType = ResourceType.Application, IsEnabled = true,
            ResourceFilter = Everyone(), UserFilter = Everyone(), Modifiers = [AllowOperationType.Read],
        }), rules.Response).Status);
        var admin = JobControllers.Create<AdminSecurityRulesApiController>(scope);
        Assert.Equal(403, JobControllers.Read(await admin.Create(new AdminSecurityRuleRequest
        {
            Name = "Rules job: not mine either", UserFilter = Everyone(), Matrix = [],
        }, CancellationToken.None), admin.Response).Status);
        // Both checks confirm that the 403 answers left no rule of either kind in the database.
        Assert.False(await db.SecurityRules.AnyAsync(r => r.Name == "Rules job: not mine"));
        Assert.False(await db.AdminSecurityRules.AnyAsync(r => r.Name == "Rules job: not mine either"));
    }

    [Fact]
    public async Task An_admin_access_rule_is_created_with_its_page_matrix()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<AdminSecurityRulesApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.Create(new AdminSecurityRuleRequest
        {
            Name = "Rules job: theme admins",
            Description = "may read the themes page",
            Enable = true,
            UserFilter = Everyone(),
            Matrix = [new AdminPageViewModel { Key = AdminPageType.Themes, Modifiers = [new ModifierViewModel { Modifier = "R" }] }],
        }, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());
        var rule = await db.AdminSecurityRules.AsNoTracking().SingleAsync(r => r.Name == "Rules job: theme admins");
        // The matrix is stored with the rule. Its single page keeps the "R" modifier, which is
        // read back as AllowOperationType.Read.
        var page = Assert.Single(rule.Matrix!);
        Assert.Equal(AdminPageType.Themes, page.Key);
        Assert.Equal(AllowOperationType.Read, Assert.Single(page.Modifiers).Modifier);
        // On admin rules CreatedBy holds the user's Id. For restrictions it holds the user name,
        // as the restriction test checks.
        Assert.Equal((await db.Users.SingleAsync(u => u.UserName == "admin")).Id, rule.CreatedBy);
    }

    [Fact]
    public async Task A_restriction_is_created_on_an_application_and_a_missing_application_is_not_found()
    {
        var (appId, _) = await CreateApplicationWithDashboardAsync(server, "Rules job: restricted app");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<RestrictionsApiController>(scope);
        var input = new RestrictionRequestViewModel
        {
            ApplicationId = appId,
            Name = "Rules job: no rows",
            IsEnabled = true,
            UserFilter = Everyone(),
            RlsFilter = [],
        };
        // An ActionResult that carries a value on success has a null Result, so a null Result here
        // means the created restriction came back.
        var created = await controller.CreateAsync(input, CancellationToken.None);
        Assert.Null(created.Result);
        Assert.Equal("Rules job: no rows", created.Value!.Name);
        // The Application is included so the stored link can be compared by ExternalId, the Guid
        // the request used.
        var restriction = await db.Restrictions.AsNoTracking().Include(r => r.Application).SingleAsync(r => r.Name == "Rules job: no rows");
        Assert.Equal(appId, restriction.Application.ExternalId);
        Assert.Equal("admin", restriction.CreatedBy);

        // The same request is reused with a Guid no application has. The action then answers
        // through Result with 404 instead of a value.
        input.ApplicationId = Guid.NewGuid();
        Assert.Equal(404, JobControllers.Read((await controller.CreateAsync(input, CancellationToken.None)).Result!).Status);
    }

    [Fact]
    public async Task A_dashboard_is_shared_and_listed()
    {
        var (appId, dashboardId) = await CreateApplicationWithDashboardAsync(server, "Rules job: shared app");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<SharedResourcesApiController>(scope);
        var created = await controller.CreateSharedResource(new ModifySharedResourceRequestViewModel
        {
            Name = "Rules job: public board",
            ApplicationId = appId,
            DashboardId = dashboardId,
            IsEnabled = true,
        });
        // The failure message is built only when Result is set, since Read needs a non-null
        // result.
        Assert.True(created.Result is null, created.Result is null ? "" : JobControllers.Read(created.Result, controller.Response).Body.ToString());
        var shared = await db.SharedResources.AsNoTracking().SingleAsync(s => s.Name == "Rules job: public board");
        Assert.Equal(dashboardId, shared.DashboardId);
        // The request names the application by its ExternalId, but the stored row links to the
        // internal Id.
        Assert.Equal((await db.Applications.SingleAsync(a => a.ExternalId == appId)).Id, shared.ApplicationId);

        var (status, body) = JobControllers.Read((await controller.GetPagedCollection(new SharedResourcePageRequest(1, 50, "Rules job", null, null))).Result!, controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Rules job: public board", body.ToString());
    }
}
