/*
 * Exports an application to a zip archive, previews that archive as an upload, then imports it
 * under a new name and reads the result back from the database. Export, preview and import each
 * run in a scope of their own. The only thing carried from preview to import is the stored file
 * name that the preview answer gives. One test checks that the import copies the dashboard and its
 * item; the other checks an import made without the description.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.AdminApi;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Export and import of an application (AdminApplicationPageApiController → ApplicationManagerService,
/// AppExportModelCreator, FilesService, ApplicationImporter): the exported archive, previewed and imported, gives
/// a new application holding the dashboard and its item.
/// </summary>
[Collection("Server")]
public class ApplicationExportImportTests(ServerFixture server)
{
    [Fact]
    public async Task An_exported_application_is_previewed_and_imported_as_a_new_application_with_its_dashboard()
    {
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Export job: source");
        await ApplicationsTests.CreateDashboardWithItemAsync(server, appId, "Exported board");

        // The preview returns the stored file's name, and the import reads the archive only by
        // that name.
        var fileName = await ExportAndPreviewAsync(appId, "Export job: source");

        await using (var scope = await server.CreateScopeAsync())
        {
            var controller = JobControllers.Create<AdminApplicationPageApiController>(scope);
            var (status, body) = JobControllers.Read(await controller.ImportApplicationAsync(
                new ApplicationImportRequestModel { FileName = fileName, Name = "Export job: imported", ImportDescription = true }, CancellationToken.None));
            Assert.True(status == 200, body.ToString());

            var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
            var imported = await db.Applications.AsNoTracking().Include(a => a.Dashboards).ThenInclude(d => d.Items)
                .SingleAsync(a => a.Name == "Export job: imported");
            // The import makes a new application with its own ExternalId instead of reusing the
            // source's.
            Assert.NotEqual(appId, imported.ExternalId);
            var board = Assert.Single(imported.Dashboards);
            Assert.Equal("Exported board", board.Name);
            Assert.Equal("Item A", Assert.Single(board.Items).Title);
        }
    }

    [Fact]
    public async Task An_application_imported_without_its_description_is_stored()
    {
        // ImportDescription=false drops the description; the importer gave the NOT NULL column a null.
        var appId = await ApplicationsTests.CreateApplicationAsync(server, "Export job: no description");
        var fileName = await ExportAndPreviewAsync(appId, "Export job: no description");

        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<AdminApplicationPageApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.ImportApplicationAsync(
            new ApplicationImportRequestModel { FileName = fileName, Name = "Export job: imported bare", ImportDescription = false }, CancellationToken.None));
        Assert.True(status == 200, body.ToString());
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var imported = await db.Applications.AsNoTracking().SingleAsync(a => a.Name == "Export job: imported bare");
        // Either null or empty passes; the test only needs the row to be stored and to carry no
        // description.
        Assert.True(string.IsNullOrEmpty(imported.Description));
    }

    /// <summary>Exports the application and previews the archive for import; returns the stored file's name.</summary>
    private async Task<string> ExportAndPreviewAsync(Guid appId, string expectedName)
    {
        byte[] zip;
        string fileName;
        // Export and preview each get their own scope, and so their own HttpContext and
        // controller.
        await using (var scope = await server.CreateScopeAsync())
        {
            var controller = JobControllers.Create<AdminApplicationPageApiController>(scope);
            var result = await controller.ExportApplicationsAsync(new AdminApplicationExportViewModel { AppIds = [appId] });
            // exactMatch: false also accepts a result type derived from FileContentResult; only
            // the bytes are used.
            zip = Assert.IsType<FileContentResult>(result, exactMatch: false).FileContents;
        }

        await using (var scope = await server.CreateScopeAsync())
        {
            var controller = JobControllers.Create<AdminApplicationPageApiController>(scope);
            // The bytes are wrapped as a form upload named "file", the form an uploaded archive
            // would take.
            var form = new FormFile(new MemoryStream(zip), 0, zip.Length, "file", "ExportApplication.zip");
            var (status, body) = JobControllers.Read(await controller.ImportPreviewAsync(form, CancellationToken.None));
            Assert.True(status == 200, body.ToString());
            // The preview's JSON gives the application name found in the archive. Comparing it
            // with the source name shows the archive was read.
            Assert.Equal(expectedName, body.GetProperty("ApplicationName").GetString());
            fileName = body.GetProperty("ImportPreviewData").GetProperty("FileName").GetString()!;
        }

        return fileName;
    }
}
