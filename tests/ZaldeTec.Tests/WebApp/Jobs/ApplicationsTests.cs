/*
 * Drives ApplicationsApiController and DashboardsApiController directly in server scopes and
 * checks their effects in the database. Two internal helpers create an application in admin's
 * personal folder and a dashboard with one table item. Other test classes call these helpers
 * before opening their own scope. Tests then read, publish and duplicate applications, and check
 * the 404 answers for a random Guid.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Element;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Applications (ApplicationsApiController → ApplicationManagerService): create, read, publish, duplicate.
/// </summary>
[Collection("Server")]
public class ApplicationsTests(ServerFixture server)
{
    /// <summary>Creates an application in the admin's personal folder through POST /api/v0/application; returns its ExternalId.</summary>
    internal static async Task<Guid> CreateApplicationAsync(ServerFixture server, string name)
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // SingleAsync fails the test unless admin has exactly one personal folder.
        var personal = await db.Directories.SingleAsync(d => d.DirectoryType == DirectoryType.Personal && d.Owner!.UserName == "admin");
        var controller = JobControllers.Create<ApplicationsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.CreateApplication(
            new ApplicationViewModel { DirectoryId = personal.Id, Name = name, Description = "made by a test" }));
        Assert.True(status == 200, body.ToString());
        // The new application is found by name within that folder. Callers therefore pass a name
        // that no other test uses.
        return (await db.Applications.AsNoTracking().SingleAsync(a => a.Name == name && a.DirectoryId == personal.Id)).ExternalId;
    }

    /// <summary>Creates a dashboard holding one table item through POST /api/v0/dashboard; returns its id.</summary>
    internal static async Task<int> CreateDashboardWithItemAsync(ServerFixture server, Guid applicationId, string name)
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<DashboardsApiController>(scope);
        // One item of graph type table with key "a" and title "Item A"; the duplicate and import
        // tests later look for that title.
        var (status, body) = JobControllers.Read(await controller.CreateDashboard(new CreateOrChangeDashboardViewModel
        {
            ApplicationId = applicationId,
            Element = new DashboardElementViewModel { Name = name, Description = "test dashboard" },
            Items = [new DashboardItemViewModelTyped { Title = "Item A", GraphTypeId = (int)GraphType.table, Key = "a" }],
        }, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // The dashboard is matched by name and by its application's ExternalId, so a board with
        // the same name in another application is not picked up.
        return (await db.Dashboards.AsNoTracking().SingleAsync(d => d.Name == name && d.Application.ExternalId == applicationId)).Id;
    }

    [Fact]
    public async Task An_application_is_created_read_and_published_into_the_shared_folder()
    {
        var appId = await CreateApplicationAsync(server, "Apps job: sales");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();

        var controller = JobControllers.Create<ApplicationsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.GetApplicationData(appId, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Apps job: sales", body.ToString());

        // Any shared folder will do; the first one found becomes the destination.
        var shared = await db.Directories.FirstAsync(d => d.DirectoryType == DirectoryType.Shared);
        (status, body) = JobControllers.Read(await controller.PublishApplication(
            new ApplicationPublishViewModel { ApplicationId = appId, DirectoryId = shared.Id }), controller.Response);
        Assert.True(status == 200, body.ToString());
        // Every row with this name in the shared folder is listed, so Assert.Single also shows
        // that publishing made no second copy.
        var published = await db.Applications.AsNoTracking().Where(a => a.DirectoryId == shared.Id && a.Name == "Apps job: sales").ToListAsync();
        // One destination folder: the application itself moves there and is stamped published.
        Assert.Equal(appId, Assert.Single(published).ExternalId);
        Assert.NotNull(published[0].DatePublished);
    }

    [Fact]
    public async Task A_missing_application_is_not_found_for_read_publish_and_duplicate()
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<ApplicationsApiController>(scope);
        // Random Guids match no application, so each of the three actions has to answer 404.
        Assert.Equal(404, JobControllers.Read(await controller.GetApplicationData(Guid.NewGuid(), CancellationToken.None)).Status);
        // DirectoryId 1 is never reached; the missing application alone decides the answer.
        Assert.Equal(404, JobControllers.Read(await controller.PublishApplication(
            new ApplicationPublishViewModel { ApplicationId = Guid.NewGuid(), DirectoryId = 1 }), controller.Response).Status);
        Assert.Equal(404, JobControllers.Read(await controller.DuplicateApplicationAsync(
            new DuplicatingApplicationViewModel { Id = Guid.NewGuid() }, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task Duplicating_an_application_copies_its_dashboard_with_the_items()
    {
        var appId = await CreateApplicationAsync(server, "Apps job: to copy");
        await CreateDashboardWithItemAsync(server, appId, "Copied board");
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();

        var controller = JobControllers.Create<ApplicationsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.DuplicateApplicationAsync(
            new DuplicatingApplicationViewModel { Id = appId }, CancellationToken.None));
        Assert.True(status == 200, body.ToString());

        // The copy is found as the row whose OriginalExternalId points at the source while its own
        // ExternalId differs.
        var copy = await db.Applications.AsNoTracking()
            .Include(a => a.Dashboards).ThenInclude(d => d.Items)
            .SingleAsync(a => a.ExternalId != appId && a.OriginalExternalId == appId);
        var board = Assert.Single(copy.Dashboards);
        Assert.Equal("Copied board", board.Name);
        Assert.Equal("Item A", Assert.Single(board.Items).Title);
        var source = await db.Dashboards.AsNoTracking().Include(d => d.Items).SingleAsync(d => d.Application.ExternalId == appId);
        // Different dashboard and item ids show the copy made new rows instead of sharing the
        // source's rows.
        Assert.NotEqual(source.Id, board.Id);
        Assert.NotEqual(source.Items[0].Id, board.Items[0].Id);
    }
}
