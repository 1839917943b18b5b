/*
 * Runs three controllers of the running server directly inside a service scope and checks two
 * things for each call: the status and JSON body that JobControllers.Read gives back, and the rows
 * left in the database. Each test makes its own application through
 * AccessRulesTests.CreateApplicationWithDashboardAsync. Names carry a "Filters job:" prefix
 * because the later SingleAsync and CountAsync lookups by name need them to be unique in the
 * database the Server collection shares. Stored rows are read with AsNoTracking, so the checks see
 * what was saved rather than entities this scope already tracks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.FilterBookmark;
using ZaldeTec.ViewModels.Filters;
using ZaldeTec.ViewModels.UserFilters;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Filters, bookmarks, variables: FiltersApiController (filters/bookmark), UserFilterApiController (filters-user,
/// filter-history), VariablesApiController (variable, variable/{id}/override).
/// </summary>
[Collection("Server")]
public class FiltersTests(ServerFixture server)
{
    [Fact]
    public async Task A_bookmark_is_created_on_a_dashboard_a_second_of_the_same_name_is_refused_and_a_missing_application_is_not_found()
    {
        // appId is the application's external Guid, as the ExternalId comparison below shows,
        // while dashboardId is the dashboard's own id.
        var (appId, dashboardId) = await AccessRulesTests.CreateApplicationWithDashboardAsync(server, "Filters job: bookmarked app");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var bookmark = new FilterBookmarkCreateViewModel
        {
            Name = "Filters job: my view",
            Description = "no filters",
            ApplicationId = appId,
            DashboardId = dashboardId,
            Filters = [],
        };
        var controller = JobControllers.Create<FiltersApiController>(scope);
        // Passing controller.Response lets Read fall back to a status the action set on the
        // response when the returned result carries none.
        var (status, body) = JobControllers.Read(await controller.CreateBookmark(bookmark, CancellationToken.None), controller.Response);
        // The serialized body is the failure message, so a refusal shows the server's reply
        // instead of only the status.
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Filters job: my view", body.ToString());
        // Include loads the application so its ExternalId can be compared with appId; without it
        // Application would not be loaded.
        var stored = await db.FilterBookmarks.AsNoTracking().Include(b => b.Application).SingleAsync(b => b.Name == "Filters job: my view");
        Assert.Equal(dashboardId, stored.DashboardId);
        Assert.Equal(appId, stored.Application.ExternalId);

        controller = JobControllers.Create<FiltersApiController>(scope);
        // Sending the identical bookmark again repeats the same name on the same dashboard and
        // application, and must be refused with 400.
        Assert.Equal(400, JobControllers.Read(await controller.CreateBookmark(bookmark, CancellationToken.None), controller.Response).Status);
        controller = JobControllers.Create<FiltersApiController>(scope);
        // The with expression copies the record and changes only ApplicationId; a fresh Guid
        // matches no application, which gives 404.
        Assert.Equal(404, JobControllers.Read(await controller.CreateBookmark(bookmark with { ApplicationId = Guid.NewGuid() }, CancellationToken.None), controller.Response).Status);
        // The count is still one, so neither refused call stored a row under that name.
        Assert.Equal(1, await db.FilterBookmarks.CountAsync(b => b.Name == "Filters job: my view"));
    }

    [Fact]
    public async Task Applied_user_filters_go_into_the_filter_history_of_the_application()
    {
        var (appId, dashboardId) = await AccessRulesTests.CreateApplicationWithDashboardAsync(server, "Filters job: filtered app");
        await using var scope = await server.CreateScopeAsync();
        // A single filter item: field 1 titled Region, kept to values in the list ["North"].
        var region = new DataConfigItem(ConfigValueType.filter, new DataConfigItemProperties
        {
            Id = 1, Title = "Region", Values = ["North"], FilterType = FilterType.@in,
        });
        var controller = JobControllers.Create<UserFilterApiController>(scope);
        // AppliedFilters is a list of groups; here it holds one group with the Region item.
        // Although IgnoreSave is set, the history read below is still expected to hold the value.
        var (status, body) = JobControllers.Read(await controller.SaveAppliedApplicationUserFiltersAsync(
            new FilterInputViewModel { DashboardId = dashboardId, AppliedFilters = [[region]], IgnoreSave = true }), controller.Response);
        Assert.True(status == 200, body.ToString());

        (status, body) = JobControllers.Read(await controller.GetUserFiltersFromHistoryAsync(
            appId, new GetUserFiltersFromHistoryViewModel { UserAction = UserAction.None }), controller.Response);
        // The save was addressed by dashboard id and the history is read by application id, so
        // this call also checks that the dashboard maps to appId.
        Assert.True(status == 200, body.ToString());
        // Finding "North" in the history body shows the applied value was recorded.
        Assert.Contains("North", body.ToString());

        controller = JobControllers.Create<UserFilterApiController>(scope);
        // No dashboard has id -1, so the save answers 404 even with an empty filter list.
        Assert.Equal(404, JobControllers.Read(await controller.SaveAppliedApplicationUserFiltersAsync(
            new FilterInputViewModel { DashboardId = -1, AppliedFilters = [] }), controller.Response).Status);
    }

    [Fact]
    public async Task A_variable_is_overridden_for_the_user_and_a_missing_variable_is_not_found()
    {
        // Only the application is needed here, so the dashboard id is discarded.
        var (appId, _) = await AccessRulesTests.CreateApplicationWithDashboardAsync(server, "Filters job: variable app");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<VariablesApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.Create(
            new VariableRequest { ApplicationId = appId, Title = "threshold", Value = "10" }), controller.Response);
        Assert.True(status == 200, body.ToString());
        // SingleAsync fails if Create stored no variable reference for the application, or more
        // than one.
        var variable = await db.ExpressionApplicationReferences.AsNoTracking()
            .SingleAsync(r => r.IsVariable && r.Application.ExternalId == appId);

        // The override is addressed by the expression id, but it is stored against the reference's
        // own Id, as the lookup below shows; the two ids are different keys.
        controller = JobControllers.Create<VariablesApiController>(scope);
        (status, body) = JobControllers.Read(await controller.OverrideUserVariable(
            variable.ExpressionId, new VariableOverrideRequest { Value = "25" }, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());
        var stored = await db.VariableOverrides.AsNoTracking().SingleAsync(o => o.ExpressionApplicationReferenceId == variable.Id);
        Assert.Equal("25", stored.Value);
        // The override belongs to the user the scope runs as, the seeded admin, and not to every
        // user of the application.
        Assert.Equal((await db.Users.SingleAsync(u => u.UserName == "admin")).Id, stored.OwnerId);

        controller = JobControllers.Create<VariablesApiController>(scope);
        // int.MaxValue serves as an expression id that no row has, so the override answers 404.
        Assert.Equal(404, JobControllers.Read(await controller.OverrideUserVariable(
            int.MaxValue, new VariableOverrideRequest { Value = "1" }, CancellationToken.None), controller.Response).Status);
    }
}
