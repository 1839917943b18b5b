/*
 * Starts a dashboard PDF export through ExportApiController inside a server scope, then checks the
 * stored background process and its Hangfire job id. It then lists that process through
 * BackgroundProcessesApiController. The scope's HttpContext is given a bearer header and a request
 * culture before the export starts, in place of what a real request would carry.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Background processes: a dashboard PDF export started as a background process (ExportApiController)
/// is stored with a Hangfire job and listed to its owner by BackgroundProcessesApiController.
/// </summary>
[Collection("Server")]
public class BackgroundProcessesTests(ServerFixture server)
{
    [Fact]
    public async Task A_started_pdf_export_is_listed_as_the_users_background_process()
    {
        await using var scope = await server.CreateScopeAsync();
        var dashboard = await ProcessJobData.AddDashboardAsync(scope, "Background j6");
        // The controllers read the request from this same scope's HttpContext, so headers and
        // features set here reach the export action.
        var context = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!;
        context.Request.Headers.Authorization = "Bearer j6-token";
        context.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(new RequestCulture("en-US"), null));

        // Every optional argument is null, leaving only the dashboard id to choose what gets
        // exported.
        var started = await JobControllers.Create<ExportApiController>(scope).StartExportDashboardPdf(dashboard.Id, null, null, null, null);
        Assert.Equal(200, ProcessJobData.Unwrap(started).Status);

        // SingleAsync expects one PDF export process in the database. The Subscriptions are loaded
        // along with it.
        var stored = await scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>().BackgroundProcesses
            .Include(p => p.Subscriptions).SingleAsync(p => p.Type == BackgroundProcessType.ExportDashboardPdf);
        // A non-empty JobId shows that the start queued a Hangfire job for the process.
        Assert.False(string.IsNullOrEmpty(stored.JobId));

        var listed = await JobControllers.Create<BackgroundProcessesApiController>(scope)
            .Get(new BackgroundProcessPageRequest(1, 100, null, null, null), CancellationToken.None);
        var page = Assert.IsType<PagedList<BackgroundProcessResponse>>(Assert.IsType<JsonResult>(listed).Value);
        var process = Assert.Single(page.Data, p => p.Id == stored.Id);
        Assert.Equal(BackgroundProcessType.ExportDashboardPdf, process.Type);
        // The dashboard's name is accepted in either the title or the metadata, so the test does
        // not depend on which of the two holds it.
        Assert.Contains("Background j6", process.Title + process.MetaData);
    }
}
