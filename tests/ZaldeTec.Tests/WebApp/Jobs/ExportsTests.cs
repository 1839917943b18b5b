using System.IO.Compression;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using GraphType = ZaldeTec.Database.Models.Enums.GraphType;
using static ZaldeTec.Tests.WebApp.Jobs.ModelDataSetup;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Exports (ExportApiController POST /api/v0/export): a column chart over a data set loaded into the warehouse gives a
/// workbook or a CSV file of its rows and an ExportData audit event; an unknown dashboard is refused. A dashboard's PDF
/// export prints the server's own page of the dashboard in Chrome (.ci/chromium links Debian's Chromium) into an archive.
/// </summary>
[Collection("Server")]
public class ExportsTests(ServerFixture server)
{
    private static ExportDataConfigViewModelNew Request(int dashboardId, ExportFormat format, Dictionary<string, TypedDataConfig>? dataConfig = null,
        Dictionary<string, TypeProperties>? flat = null) => new()
    {
        GraphTypeId = (int)GraphType.column,
        DashboardId = dashboardId,
        DataConfig = dataConfig ?? new Dictionary<string, TypedDataConfig> { ["columns"] = new(GraphDataConfigSchemaType.dimensions, []) },
        FlatDataConfigs = flat ?? [],
        FileOptions = new ExportDataConfigOptions { FileType = format, Title = "ZALDETEC_Sales j6" },
    };

    /// <summary>Event audit records are written for requests from the browser, which send a Referer.</summary>
    private static void FromBrowser(AsyncServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request.Headers.Referer = "http://localhost/";

    /// <summary>The file of a successful export; an error answer fails with its body.</summary>
    private static FileContentResult FileOf(IActionResult result) =>
        result as FileContentResult ?? throw new Xunit.Sdk.XunitException(Json((result as ObjectResult)?.Value ?? result));

    [Fact]
    public async Task An_item_over_loaded_rows_exports_them_as_a_workbook_and_as_csv()
    {
        ZaldeTec.Database.Entities.Application app;
        ZaldeTec.Database.Entities.DataSet sales;
        await using (var setup = await server.CreateScopeAsync())
        {
            app = await CreateApplicationAsync(setup, "Export app");
            sales = await CreateLoadedDataSetAsync(setup, "E_Sales", ("North", 10), ("North", 5), ("South", 7));
            await AddToModelAsync(setup, app, sales);
        }
        var dashboardId = await ApplicationsTests.CreateDashboardWithItemAsync(server, app.ExternalId, "Export board");
        // Opened after the dashboard's own scope, which takes over the request context of any scope open before it.
        await using var scope = await server.CreateScopeAsync();
        FromBrowser(scope);
        var region = sales.Fields.Single(f => f.ColumnAlias == "Region");
        // As the client sends a column chart: the region by category, the sum of the amounts as its value.
        var regionItem = new TypedDataConfigItem(TypePropertiesValue.field, new DimensionDataConfigItemProperties { Id = region.Id, Title = region.ColumnAlias });
        var totalItem = new TypedDataConfigItem(TypePropertiesValue.formula, new MeasureFormulaDataConfigItemProperties { Id = 0, Title = "Total", Formula = "Sum('E_Sales'[Amount])" });
        Dictionary<string, TypedDataConfig> DataConfig() => new()
        {
            ["categories"] = new(GraphDataConfigSchemaType.dimensions, [regionItem]),
            ["values"] = new(GraphDataConfigSchemaType.measures, [totalItem]),
        };
        Dictionary<string, TypeProperties> Flat() => new()
        {
            ["region"] = new(TypePropertiesValue.field, regionItem.Properties),
            ["total"] = new(TypePropertiesValue.formula, totalItem.Properties),
        };
        var controller = JobControllers.Create<ExportApiController>(scope);

        var xlsx = FileOf(await controller.ExportData(Request(dashboardId, ExportFormat.Xlsx, DataConfig(), Flat()), CancellationToken.None));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx.ContentType);
        using (var workbook = new XLWorkbook(new MemoryStream(xlsx.FileContents)))
        {
            var rows = workbook.Worksheets.Single().RowsUsed().Select(r => string.Join("|", r.CellsUsed().Select(c => c.GetFormattedString()))).ToList();
            // The header of the category and of the value, then the sums by region, the larger first.
            Assert.Equal(["Region|Total", "North|15.00", "South|7.00"], rows);
        }
        Assert.Equal("False", controller.HttpContext.Response.Headers["X-Rows-Limit-Reached"].ToString());

        var csv = FileOf(await controller.ExportData(Request(dashboardId, ExportFormat.Csv, DataConfig(), Flat()), CancellationToken.None));
        Assert.Equal("text/csv", csv.ContentType);
        // UTF-8 with a byte order mark (the reader drops it), ';' between the fields.
        Assert.Equal("Region;Total\nNorth;15\nSouth;7", new StreamReader(new MemoryStream(csv.FileContents)).ReadToEnd());

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var id = dashboardId.ToString();
        var events = await db.EventAuditRecords.Where(r => r.OperationObjectId == id && r.OperationObject == "dashboardItem").ToListAsync();
        Assert.Equal(["Format: Csv", "Format: Xlsx"], events.Select(r => r.Message).Order());
        Assert.All(events, r => Assert.Equal(("Sales j6", "Success"), (r.OperationObjectName, r.OperationResult)));
    }

    [Fact]
    public async Task An_unknown_dashboard_is_refused_and_audited()
    {
        await using var scope = await server.CreateScopeAsync();
        FromBrowser(scope);

        var result = await JobControllers.Create<ExportApiController>(scope).ExportData(Request(987654, ExportFormat.Xlsx), CancellationToken.None);

        Assert.Equal(400, Assert.IsType<BadRequestObjectResult>(result).StatusCode);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        Assert.Single(await db.EventAuditRecords.Where(r => r.OperationObjectId == "987654" && r.Message == "Dashboard 987654 is not found").ToListAsync());
    }

    /// <summary>
    /// What the Hangfire job of StartExportDashboardPdf runs (PdfToArchiveFileExporter.ExportResourceAsync), here as the
    /// ordinary exporter in the signed-in request: the job itself reads its user from the request's bearer token, which
    /// only a sign-in gives (refused here by the licence check).
    /// </summary>
    [Fact]
    public async Task A_dashboard_is_printed_to_pdf_into_an_archive_and_audited()
    {
        await using var scope = await server.CreateScopeAsync();
        FromBrowser(scope);
        var dashboard = await ProcessJobData.AddDashboardAsync(scope, "Pdf board j7");
        // The page's address, as the controller takes it from the request: the running server's.
        var context = new ResponseContextDto("http", server.Client.BaseAddress!.Authority, "");
        var exporter = scope.ServiceProvider.GetRequiredService<ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType>>().Get(ProcessType.Ordinary);

        var archive = await exporter.ExportResourceAsync(new PdfToArchiveFileExportDto(dashboard.Id, ZaldeTec.Database.Models.Enums.ResourceType.Dashboard,
            context, new PdfExportOptionsDto(Orientation: PdfOrientation.Landscape)), CancellationToken.None);

        Assert.True(archive.Status == ZaldeTec.Core.Operations.StatusOperation.Success, archive.Exception?.ToString());
        var folder = Path.Combine(scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>().ContentRootPath,
            scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<FoldersSettings>>().Value.BackgroundProcessArtefacts);
        using (var zip = ZipFile.OpenRead(Path.Combine(folder, archive.Result!)))
        {
            var entry = Assert.Single(zip.Entries);
            Assert.Equal("Pdf board j7.pdf", entry.Name);
            using var pdf = entry.Open();
            var head = new byte[5];
            pdf.ReadExactly(head);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(head));
        }
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var id = dashboard.Id.ToString();
        var audited = await db.EventAuditRecords.SingleAsync(r => r.OperationObject == "dashboard" && r.OperationObjectId == id);
        Assert.Equal(("Pdf board j7", "Success", "Format: Pdf"), (audited.OperationObjectName, audited.OperationResult, audited.Message));
    }
}
