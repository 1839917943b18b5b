/*
 * Integration tests that call the dashboard, autosave, note, exploration, application and admin
 * controllers directly in request scopes of the shared running server, then check the results
 * through JSON bodies and direct queries on the database context. Each test first creates its own
 * application and, where needed, a dashboard with one item, both through helpers of the
 * application tests. The helpers return the application's external id, and later queries match it
 * against Application.ExternalId, not the row key. Scopes opened without a user name act as the
 * user named admin, as the ownership assertions expect.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.AdminApi.Admin;
using ZaldeTec.ApiControllers.AdminApi.AdminDashboard;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.ExplorationConfigs;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Element;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Note;
using ZaldeTec.ViewModels.UserExplorations;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Dashboards (DashboardsApiController, AutoSavedDashboardDataApiController, NotesApiController,
/// UserExplorationsApiController): a dashboard made with an item is read back, cloned, autosaved and annotated, and
/// a user's exploration of an item is kept.
/// </summary>
[Collection("Server")]
public class DashboardsTests(ServerFixture server)
{
    [Fact]
    public async Task A_dashboard_with_an_item_is_read_and_cloned()
    {
        // The application title is unique to this test, so later lookups by application hit only
        // what this test created.
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: app");
        var dashboardId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Board one");

        // Kept outside the setup scope so the source item's id outlives it and can be compared
        // with the clone's item.
        int sourceItemId;
        // The fields are saved and the setup scope is disposed before the controller's scope
        // opens, so the read and the copy start from rows already in the database.
        await using (var setup = await server.CreateScopeAsync())
        {
            // The source item gets a dimension field and a measure field whose formula is the item's own (no application reference).
            var setupDb = setup.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
            // SingleAsync throws unless the helper made exactly one item for this dashboard.
            sourceItemId = (await setupDb.DashboardItems.SingleAsync(i => i.DashboardId == dashboardId)).Id;
            setupDb.DashboardItemFields.AddRange(
                new DashboardItemField { DashboardItemId = sourceItemId, Title = "Region", Order = 0, DashboardItemDimension = new DashboardItemDimension() },
                new DashboardItemField { DashboardItemId = sourceItemId, Title = "Total", Order = 1, DashboardItemMeasure = new DashboardItemMeasure { Expression = new Expression { FormulaText = "SUM(1)" } } });
            await setupDb.SaveChangesAsync();
        }

        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<DashboardsApiController>(scope);
        // This read passes the controller's Response to Read as well; the body is a JSON element
        // whose text also serves as the failure message of each assertion.
        var (status, body) = JobControllers.Read(await controller.GetDashboardData(dashboardId, null, null, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Board one", body.ToString());
        Assert.Contains("Item A", body.ToString());

        (status, body) = JobControllers.Read(await controller.CopyDashboardAsync(dashboardId, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        // The clone's id comes back in the body's "id" property.
        var copyId = body.GetProperty("id").GetInt32();
        var copy = await db.Dashboards.AsNoTracking().Include(d => d.Items).SingleAsync(d => d.Id == copyId);
        Assert.NotEqual(dashboardId, copy.Id);
        // The copy stays in the same application: its row's external id equals the one the helper
        // returned.
        Assert.Equal(appId, (await db.Applications.AsNoTracking().SingleAsync(a => a.Id == copy.ApplicationId)).ExternalId);
        // Only a difference from the source name is checked, not a particular pattern.
        Assert.NotEqual("Board one", copy.Name);
        // The clone holds its own copy of the item, with copies of its fields, dimension, measure and private formula.
        var item = Assert.Single(copy.Items);
        // A new item id shows the item was inserted again rather than shared between both
        // dashboards.
        Assert.NotEqual(sourceItemId, item.Id);
        Assert.Equal("Item A", item.Title);
        // Both field lists are ordered by title, so index 0 is "Region" (dimension) and index 1 is
        // "Total" (measure) in each.
        var fields = await db.DashboardItemFields.AsNoTracking().Include(f => f.DashboardItemMeasure).ThenInclude(m => m!.Expression)
            .Where(f => f.DashboardItemId == item.Id).OrderBy(f => f.Title).ToListAsync();
        var sourceFields = await db.DashboardItemFields.AsNoTracking().Include(f => f.DashboardItemMeasure)
            .Where(f => f.DashboardItemId == sourceItemId).OrderBy(f => f.Title).ToListAsync();
        Assert.Equal(["Region", "Total"], fields.Select(f => f.Title));
        // Assert.NotNull also returns the unwrapped id, so this checks the copy has a dimension
        // and that it is a new row.
        Assert.NotEqual(sourceFields[0].DashboardItemDimensionId, Assert.NotNull(fields[0].DashboardItemDimensionId));
        Assert.NotEqual(sourceFields[1].DashboardItemMeasureId, Assert.NotNull(fields[1].DashboardItemMeasureId));
        // A different expression id with the same formula text (next line) shows the private
        // formula was copied rather than linked.
        Assert.NotEqual(sourceFields[1].DashboardItemMeasure!.ExpressionId, fields[1].DashboardItemMeasure!.ExpressionId);
        Assert.Equal("SUM(1)", fields[1].DashboardItemMeasure!.Expression!.FormulaText);
    }

    [Fact]
    public async Task A_missing_dashboard_is_refused_for_read_clone_and_autosave()
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<DashboardsApiController>(scope);
        // int.MaxValue is taken as an id no dashboard has. A read answers 404 here while a copy
        // answers 400, and the test keeps that difference.
        Assert.Equal(404, JobControllers.Read(await controller.GetDashboardData(int.MaxValue, null, null, CancellationToken.None), controller.Response).Status);
        Assert.Equal(400, JobControllers.Read(await controller.CopyDashboardAsync(int.MaxValue, CancellationToken.None)).Status);
        var autosave = JobControllers.Create<AutoSavedDashboardDataApiController>(scope);
        // The autosave controller returns a typed NotFoundObjectResult rather than a status read
        // through JobControllers.
        Assert.IsType<NotFoundObjectResult>(await autosave.GetAutoSavedDashboardData(int.MaxValue));
    }

    [Fact]
    public async Task A_dashboard_is_autosaved_without_its_filters_and_annotated_with_a_note()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: autosave app");
        var dashboardId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Board autosaved");

        await using (var scope = await server.CreateScopeAsync())
        {
            var autosave = JobControllers.Create<AutoSavedDashboardDataApiController>(scope);
            // The draft holds a layout plus two filter keys, so the read-back can show which parts
            // are kept.
            var saved = await autosave.CreateAutoSavedDashboardData(dashboardId,
                JsonDocument.Parse("""{"layout":{"cols":12},"appliedFilters":[1],"hasUserFilters":true}"""));
            // A null Result on the ActionResult means the action returned its value rather than an
            // error result.
            Assert.Null(saved.Result);
            var read = Assert.IsType<OkObjectResult>(await autosave.GetAutoSavedDashboardData(dashboardId));
            var draft = Assert.IsType<JsonDocument>(read.Value).RootElement;
            Assert.Equal(12, draft.GetProperty("layout").GetProperty("cols").GetInt32());
            // Both filter keys are dropped on save while the layout's cols of 12 survives, as the
            // previous line shows.
            Assert.False(draft.TryGetProperty("appliedFilters", out _));
            Assert.False(draft.TryGetProperty("hasUserFilters", out _));

            var notes = JobControllers.Create<NotesApiController>(scope);
            var (status, body) = JobControllers.Read(await notes.Create(dashboardId, new NoteRequest { Message = "check the totals" }));
            Assert.True(status == 200, body.ToString());
        }

        // A new scope reads the note through a fresh context rather than one that may still track
        // the row just added.
        await using (var scope = await server.CreateScopeAsync())
        {
            var notes = JobControllers.Create<NotesApiController>(scope);
            var (status, body) = JobControllers.Read(await notes.GetAll(dashboardId));
            Assert.True(status == 200, body.ToString());
            Assert.Contains("check the totals", body.ToString());
            var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
            // SingleAsync also proves that the one Create call stored exactly one note for the
            // dashboard.
            var note = await db.Notes.AsNoTracking().SingleAsync(n => n.DashboardId == dashboardId);
            Assert.Equal("check the totals", note.Message);
            // The request carried only the message, so the owner must have been set from the
            // current user.
            Assert.False(string.IsNullOrEmpty(note.OwnerId));
        }
    }

    [Fact]
    public async Task A_dashboard_is_deleted_by_its_owner_and_by_the_admin_once_its_application_is_published()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: delete app");
        var personalId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Board deleted");
        // Two dashboards are needed: one is deleted while the application is private, the other
        // after it is published.
        var publishedId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Board deleted when shared");

        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = JobControllers.Create<DashboardsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.DeleteDashboardAsync(personalId, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.False(await db.Dashboards.AnyAsync(d => d.Id == personalId));

        // FirstAsync throws unless at least one directory of the Shared type exists in the
        // database.
        var shared = await db.Directories.FirstAsync(d => d.DirectoryType == DirectoryType.Shared);
        var applications = JobControllers.Create<ApplicationsApiController>(scope);
        // Publishing the application into the shared directory changes the conditions under which
        // the second delete runs.
        Assert.Equal(200, JobControllers.Read(await applications.PublishApplication(
            new ApplicationPublishViewModel { ApplicationId = appId, DirectoryId = shared.Id }), applications.Response).Status);
        (status, body) = JobControllers.Read(await controller.DeleteDashboardAsync(publishedId, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.False(await db.Dashboards.AnyAsync(d => d.Id == publishedId));
    }

    [Fact]
    public async Task A_dashboard_made_without_a_description_is_stored()
    {
        // The request's description is optional (string?); Dashboards.Description is NOT NULL.
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: bare app");
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<DashboardsApiController>(scope);
        // Description is left out of the element, so the action must supply a value for the NOT
        // NULL column.
        var (status, body) = JobControllers.Read(await controller.CreateDashboard(new CreateOrChangeDashboardViewModel
        {
            ApplicationId = appId,
            Element = new DashboardElementViewModel { Name = "Board bare" },
            Items = [],
        }, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // The check goes through the navigation to the application's external id, because appId is
        // not the row key.
        Assert.True(await db.Dashboards.AnyAsync(d => d.Name == "Board bare" && d.Application.ExternalId == appId));
    }

    [Fact]
    public async Task A_users_exploration_of_an_item_is_saved_then_updated_and_an_empty_one_is_refused()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: explored app");
        var dashboardId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Explored board");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var itemId = (await db.DashboardItems.SingleAsync(i => i.DashboardId == dashboardId)).Id;
        // The local function builds an exploration in which one key is both the enabled dimension
        // under "categories" and the only sorting entry, so two calls differ only by that key.
        UserExplorationViewModel Exploring(string key) => new()
        {
            DashboardItemId = itemId,
            Exploration = new Exploration
            {
                Schemes = new() { ["categories"] = new ExplorationConfigItem { Type = GraphDataConfigSchemaType.dimensions, Data = [new ExplorationConfigItemData { DataConfigItemKey = key, IsEnabled = true }] } },
                PlainExplorationSorting = [key],
            },
        };
        var controller = JobControllers.Create<UserExplorationsApiController>(scope);

        // The first call with "region" creates the exploration; the second, with "city", must
        // update it.
        var (status, body) = JobControllers.Read(await controller.CreateOrUpdateExplorationAsync(Exploring("region"), CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        (status, body) = JobControllers.Read(await controller.CreateOrUpdateExplorationAsync(Exploring("city"), CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        // Exactly one row for the item after two calls shows the second call updated the first
        // rather than inserting another.
        var stored = Assert.Single(await db.UserExplorations.AsNoTracking().Where(e => e.DashboardItemId == itemId).ToListAsync());
        // ["city"] shows the values of the later call replaced the earlier "region".
        Assert.Equal(["city"], stored.ExplorationConfigs.PlainExplorationSorting);
        // The owner is the admin user because this scope was opened without a user name.
        Assert.Equal((await db.Users.SingleAsync(u => u.UserName == "admin")).Id, stored.OwnerId);

        // An exploration whose Schemes dictionary is empty is refused with 400.
        Assert.Equal(400, JobControllers.Read(await controller.CreateOrUpdateExplorationAsync(
            new UserExplorationViewModel { DashboardItemId = itemId, Exploration = new Exploration { Schemes = [] } }, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task A_dashboard_is_changed_in_place_with_its_item()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: change app");
        var dashboardId = await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Board to change");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var itemId = (await db.DashboardItems.AsNoTracking().SingleAsync(i => i.DashboardId == dashboardId)).Id;

        var controller = JobControllers.Create<DashboardsApiController>(scope);
        // The item carries its existing id, so it is changed rather than added; Key and graph type
        // are set as a change request requires.
        var (status, body) = JobControllers.Read(await controller.ChangeDashboardAsync(new CreateOrChangeDashboardViewModel
        {
            ApplicationId = appId,
            Element = new DashboardElementViewModel { Name = "Board changed", Description = "new text" },
            Items = [new DashboardItemViewModelTyped { Id = itemId, Title = "Item B", GraphTypeId = (int)GraphType.table, Key = "a" }],
        }, dashboardId, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        // The dashboard of the route takes the new values (no new dashboard row) and keeps its item, renamed.
        var board = await db.Dashboards.AsNoTracking().Include(d => d.Items).SingleAsync(d => d.Application.ExternalId == appId);
        Assert.Equal((dashboardId, "Board changed", "new text"), (board.Id, board.Name, board.Description));
        Assert.Equal((itemId, "Item B"), (Assert.Single(board.Items).Id, board.Items[0].Title));

        // A user with no rights to it (not the owner, no licence) is refused, and the dashboard stays as it was.
        Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>().CreateAsync(
            new ZaldeTecUser("dashboards-job-guest") { DisplayName = "Guest", IsActive = true })).Succeeded);
        // This scope acts as the guest user named in the call rather than as admin.
        await using var guestScope = await server.CreateScopeAsync("dashboards-job-guest");
        var guest = JobControllers.Create<DashboardsApiController>(guestScope);
        Assert.Equal(403, JobControllers.Read(await guest.ChangeDashboardAsync(new CreateOrChangeDashboardViewModel
        {
            ApplicationId = appId, Element = new DashboardElementViewModel { Name = "Board taken" }, Items = [],
        }, dashboardId, CancellationToken.None)).Status);
        // The dashboard is read back untracked, so the name comes from the database and shows the
        // refused change wrote nothing.
        Assert.Equal("Board changed", (await db.Dashboards.AsNoTracking().SingleAsync(d => d.Id == dashboardId)).Name);
    }

    [Fact]
    public async Task The_special_API_makes_a_dashboard_without_a_description_for_a_user_and_adds_an_item_to_it()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Dashboards job: special app");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var adminId = (await db.Users.SingleAsync(u => u.UserName == "admin")).Id;

        // POST admin/users/{id}/dashboard: the description is optional, Dashboards.Description is NOT NULL.
        var dashboards = JobControllers.Create<AdminDashboardApiController>(scope);
        // The admin endpoint takes the target user's id; here it is the admin's own id, and
        // Description is omitted.
        var (status, body) = JobControllers.Read(await dashboards.CreateDashboardAsync(adminId, new CreateDashboardByAdminRequest
        {
            ApplicationId = appId, Element = new AdminDashboardElementViewModel { Name = "Board special" },
        }, CancellationToken.None), dashboards.Response);
        Assert.True(status == 200, body.ToString());
        var dashboard = await db.Dashboards.AsNoTracking().SingleAsync(d => d.Name == "Board special" && d.Application.ExternalId == appId);
        // The missing description is stored as an empty string, and the owner is the user of the
        // route.
        Assert.Equal(("", adminId), (dashboard.Description, dashboard.OwnerId));

        // POST admin/create-item-in-dashboard: the item is stored in that dashboard.
        var admin = JobControllers.Create<AdminApiController>(scope);
        (status, body) = JobControllers.Read(await admin.CreateDashboardItemSpecialAsync(new DashboardItemCreateRequest
        {
            DashboardId = dashboard.Id, DashboardItem = new DashboardItemViewModelOld { Title = "Special item", GraphTypeId = (int)GraphType.table, Key = "s" },
        }), admin.Response);
        Assert.True(status == 200, body.ToString());
        // SingleAsync also proves the dashboard, created empty, now holds exactly one item.
        Assert.Equal("Special item", (await db.DashboardItems.AsNoTracking().SingleAsync(i => i.DashboardId == dashboard.Id)).Title);
    }
}
