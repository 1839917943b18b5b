using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Exports (ExportApiController POST /api/v0/export): a dashboard item with no data rows gives a
/// workbook or a CSV file and an ExportData audit event; an unknown dashboard is refused.
/// </summary>
[Collection("Server")]
public class ExportsTests(ServerFixture server)
{
    private static ExportDataConfigViewModelNew Request(int dashboardId, ExportFormat format) => new()
    {
        GraphTypeId = 1,
        DashboardId = dashboardId,
        DataConfig = new Dictionary<string, TypedDataConfig> { ["columns"] = new(GraphDataConfigSchemaType.dimensions, []) },
        FileOptions = new ExportDataConfigOptions { FileType = format, Title = "ZALDETEC_Sales j6" },
    };

    /// <summary>Event audit records are written for requests from the browser, which send a Referer.</summary>
    private static void FromBrowser(AsyncServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request.Headers.Referer = "http://localhost/";

    [Fact]
    public async Task An_item_without_rows_exports_as_a_workbook_and_as_csv()
    {
        await using var scope = await server.CreateScopeAsync();
        FromBrowser(scope);
        var dashboard = await ProcessJobData.AddDashboardAsync(scope, "Export j6");
        var controller = ProcessJobData.Controller<ExportApiController>(scope);

        var xlsx = Assert.IsType<FileContentResult>(await controller.ExportData(Request(dashboard.Id, ExportFormat.Xlsx), CancellationToken.None));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx.ContentType);
        using (var workbook = new XLWorkbook(new MemoryStream(xlsx.FileContents)))
        {
            Assert.Single(workbook.Worksheets);
        }
        Assert.Equal("False", controller.HttpContext.Response.Headers["X-Rows-Limit-Reached"].ToString());

        var csv = Assert.IsType<FileContentResult>(await controller.ExportData(Request(dashboard.Id, ExportFormat.Csv), CancellationToken.None));
        Assert.Equal("text/csv", csv.ContentType);

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var id = dashboard.Id.ToString();
        var events = await db.EventAuditRecords.Where(r => r.OperationObjectId == id && r.OperationObject == "dashboardItem").ToListAsync();
        Assert.Equal(["Format: Csv", "Format: Xlsx"], events.Select(r => r.Message).Order());
        Assert.All(events, r => Assert.Equal(("Sales j6", "Success"), (r.OperationObjectName, r.OperationResult)));
    }

    [Fact]
    public async Task An_unknown_dashboard_is_refused_and_audited()
    {
        await using var scope = await server.CreateScopeAsync();
        FromBrowser(scope);

        var result = await ProcessJobData.Controller<ExportApiController>(scope).ExportData(Request(987654, ExportFormat.Xlsx), CancellationToken.None);

        Assert.Equal(400, Assert.IsType<BadRequestObjectResult>(result).StatusCode);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        Assert.Single(await db.EventAuditRecords.Where(r => r.OperationObjectId == "987654" && r.Message == "Dashboard 987654 is not found").ToListAsync());
    }
}
