/*
 * Drives the folder endpoints through controllers built in a server scope and checks the stored
 * Directory rows alongside the controller results. The admin page controller creates folders, and
 * DirectoriesApiController lists, reads, renames and deletes them. Results are unwrapped with
 * Assert.IsType, so any other result shape or status fails the test at that point. The last test
 * signs in as a newly created user with no folder rights and checks that both the create and the
 * rename are refused, leaving the rows unchanged. Folder names start with "folders-job-" so the
 * name-based lookups stay unique in the shared database.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.AdminApi;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Directory.AdminPageViewModels;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// The Folders job through the running server's services: AdminDirectoryPageApiController creates a folder
/// (POST /api/v0/admin/directory), DirectoriesApiController lists the folders (GET /api/v0/directories) and
/// reads one (GET /api/v0/directory/{id}), signed in as the seeded admin.
/// </summary>
[Collection("Server")]
public class FoldersTests(ServerFixture server)
{
    [Fact]
    public async Task A_created_folder_is_stored_as_shared_and_listed_with_its_access_modifiers()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();

        // The folder is created through the admin page controller. The same scope is used for the
        // reads that follow, so they run as the same signed-in admin.
        var created = await JobControllers.Create<AdminDirectoryPageApiController>(scope)
            .CreateDirectoryAsync(new DirectoryViewModel { Name = "folders-job-reports", Description = "monthly" });

        // The result is unwrapped from OkObjectResult, then SuccessWithDataResponse, then
        // Data.Value; the new folder's Id is then used by every later lookup.
        var folder = Assert.IsType<SuccessWithDataResponse<DirectoryExportViewModel>>(Assert.IsType<OkObjectResult>(created).Value).Data.Value;
        var stored = await db.Directories.AsNoTracking().SingleAsync(d => d.Id == folder.Id);
        var adminId = (await db.Users.SingleAsync(u => u.UserName == "admin")).Id;
        // One tuple comparison checks name, description, type and owner at once: a folder made on
        // the admin page is stored as Shared and owned by the admin who created it.
        Assert.Equal(("folders-job-reports", "monthly", DirectoryType.Shared, adminId), (stored.Name, stored.Description, stored.DirectoryType, stored.OwnerId));

        var directories = JobControllers.Create<DirectoriesApiController>(scope);
        // GetDirectories answers with a JsonResult whose value is an enumerable of export view
        // models; IsAssignableFrom accepts any concrete collection type.
        var listed = Assert.IsAssignableFrom<IEnumerable<DirectoryExportViewModel>>(Assert.IsType<JsonResult>(await directories.GetDirectories()).Value);
        var item = Assert.Single(listed, d => d.Id == folder.Id);
        // IsPersonal is false, which matches the Shared type stored above.
        Assert.Equal(("folders-job-reports", false), (item.Name, item.IsPersonal));
        // The caller's own access modifiers on the listed folder must contain the "R" entry.
        Assert.Contains("R", item.AccessModifiers.Self);

        var read = Assert.IsType<DirectoryExportViewModel>(Assert.IsType<JsonResult>(await directories.GetDirectoryData(folder.Id)).Value);
        Assert.Equal(("folders-job-reports", "monthly"), (read.Name, read.Description));

        // The folder management page (GET /api/v0/admin/directories) finds it by its name.
        var page = await JobControllers.Create<AdminDirectoryPageApiController>(scope).GetPagedAllDirectoriesAsync(20, 1, false, "folders-job-rep");
        var row = Assert.Single(Assert.IsType<PagedList<AdminPageDirectoryViewModel>>(Assert.IsType<OkObjectResult>(page).Value).Data);
        // The page row reports the owner by user name rather than by id.
        Assert.Equal((folder.Id, "admin", false), (row.Id, row.OwnerName, row.IsPersonal));
    }

    [Fact]
    public async Task A_duplicate_folder_name_is_refused_and_a_missing_folder_gives_NotFound()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var admin = JobControllers.Create<AdminDirectoryPageApiController>(scope);
        // The first create with this name must succeed so that the second one below is a true
        // duplicate.
        Assert.IsType<OkObjectResult>(await admin.CreateDirectoryAsync(new DirectoryViewModel { Name = "folders-job-unique" }));

        var duplicate = await admin.CreateDirectoryAsync(new DirectoryViewModel { Name = "folders-job-unique" });

        // The duplicate is refused with a 400 JsonResult instead of an OkObjectResult.
        Assert.Equal(400, Assert.IsType<JsonResult>(duplicate).StatusCode);
        // Only one row has the name, so the refused create stored nothing.
        Assert.Equal(1, await db.Directories.CountAsync(d => d.Name == "folders-job-unique"));
        var directories = JobControllers.Create<DirectoriesApiController>(scope);
        // int.MaxValue serves as an id that no folder has; both reading and deleting it answer
        // 404.
        Assert.Equal(404, Assert.IsType<JsonResult>(await directories.GetDirectoryData(int.MaxValue)).StatusCode);
        Assert.Equal(404, (await directories.DeleteDirectory(int.MaxValue)).StatusCode);
    }

    [Fact]
    public async Task A_user_without_folder_management_rights_cannot_create_a_folder_nor_rename_a_personal_one()
    {
        // The user is created in a separate admin scope, which is disposed before the user's own
        // scope is opened.
        await using (var adminScope = await server.CreateScopeAsync())
        {
            var userManager = adminScope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>();
            // Ivy is created active but with no roles or groups, so she holds no folder management
            // rights.
            Assert.True((await userManager.CreateAsync(new ZaldeTecUser("folders-job-ivy") { DisplayName = "Ivy", IsActive = true })).Succeeded);
        }
        // Passing the user name opens the scope signed in as Ivy instead of the admin.
        await using var scope = await server.CreateScopeAsync("folders-job-ivy");
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var ivy = await db.Users.SingleAsync(u => u.UserName == "folders-job-ivy");
        var adminId = (await db.Users.SingleAsync(u => u.UserName == "admin")).Id;
        // This relies on the admin already having exactly one personal folder; SingleAsync fails
        // if there is none or more than one.
        var personal = await db.Directories.AsNoTracking().SingleAsync(d => d.OwnerId == adminId && d.DirectoryType == DirectoryType.Personal);

        var create = await JobControllers.Create<AdminDirectoryPageApiController>(scope).CreateDirectoryAsync(new DirectoryViewModel { Name = "folders-job-by-ivy" });
        // Ivy tries to rename the admin's personal folder, which she neither owns nor may manage.
        var rename = await JobControllers.Create<DirectoriesApiController>(scope).ChangeDirectory(new DirectoryViewModel { Name = "folders-job-renamed" }, personal.Id);

        Assert.Equal(403, Assert.IsType<JsonResult>(create).StatusCode);
        Assert.False(await db.Directories.AnyAsync(d => d.Name == "folders-job-by-ivy"));
        Assert.Equal(403, Assert.IsType<JsonResult>(rename).StatusCode);
        // The personal folder keeps its original name, so the refused rename wrote nothing.
        Assert.Equal(personal.Name, (await db.Directories.AsNoTracking().SingleAsync(d => d.Id == personal.Id)).Name);
    }
}
