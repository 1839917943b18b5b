using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// E-mail reports (EmailReportsApiController): a report is stored with its Hangfire schedule
/// email_report_{id} and listed with its application's and dashboard's names; its job, run with SMTP off and on,
/// is logged in the history. With SMTP on, the report saved with "send now" is run by the server's Hangfire: the dashboard
/// is printed to PDF by Chrome (.ci/chromium links Debian's Chromium) from the server's own address, and the mail carries
/// it to a local SMTP sink.
/// </summary>
[Collection("Server")]
public class EmailReportsTests(ServerFixture server)
{
    /// <summary>The request's address (the running server's) and culture, which the report's Hangfire job captures.</summary>
    private void SetRequest(AsyncServiceScope scope)
    {
        var context = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!;
        context.Request.Scheme = "http";
        context.Request.Host = new HostString(server.Client.BaseAddress!.Authority);
        context.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(new RequestCulture("en-US"), null));
    }

    private static EmailReportRequest Request(string name, Guid applicationId, int? dashboardId) => new()
    {
        Name = name,
        FromEmail = "reports@zaldetec.test",
        ResourceType = ResourceType.Dashboard,
        ApplicationId = applicationId,
        DashboardId = dashboardId,
        UserFilter = [],
        MessageSubject = "Weekly",
        MessageBody = "<p>Report</p>",
        CronSettings = new CronSettingsRequest { IsEnabled = true, Expression = "0 9 * * 1", TimeZone = "UTC" },
    };

    [Fact]
    public async Task A_created_report_is_scheduled_and_listed()
    {
        await using var scope = await server.CreateScopeAsync();
        SetRequest(scope);
        var dashboard = await ProcessJobData.AddDashboardAsync(scope, "Email j6");
        var controller = JobControllers.Create<EmailReportsApiController>(scope);

        var created = await controller.Create(Request("Weekly j6", dashboard.Application.ExternalId, dashboard.Id), CancellationToken.None);

        Assert.Equal(200, ProcessJobData.Unwrap(created).Status);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var stored = await db.EmailReports.SingleAsync(r => r.Name == "Weekly j6");
        Assert.Equal((dashboard.ApplicationId, "0 9 * * 1"), (stored.ApplicationId, stored.CronExpression));
        using (var connection = JobStorage.Current.GetConnection())
        {
            Assert.Contains(connection.GetRecurringJobs(), j => j.Id == $"email_report_{stored.Id}" && j.Cron == "0 9 * * 1");
        }

        var listed = await controller.Get(new EmailReportPageRequest(1, 100, "Weekly j6", null, null), CancellationToken.None);
        var report = Assert.Single(Assert.IsType<PagedList<EmailReportResponse>>(ProcessJobData.Unwrap(listed).Value).Data);
        Assert.Equal((stored.Id, "Email j6", "Email j6", dashboard.Application.ExternalId),
            (report.Id, report.ApplicationName, report.DashboardName, report.ApplicationId));
    }

    [Fact]
    public async Task A_run_of_the_report_job_is_logged_in_the_history()
    {
        await using var scope = await server.CreateScopeAsync();
        SetRequest(scope);
        var dashboard = await ProcessJobData.AddDashboardAsync(scope, "Email run j6");
        var controller = JobControllers.Create<EmailReportsApiController>(scope);
        var request = Request("Run j6", dashboard.Application.ExternalId, dashboard.Id);
        request.UserFilter = [new SecurityFilter { Attribute = "UserName", FilterType = FilterType.@in, Values = ["admin"] }];
        await controller.Create(request, CancellationToken.None);
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var report = await db.EmailReports.SingleAsync(r => r.Name == "Run j6");
        var admin = await db.Users.SingleAsync(u => u.UserName == "admin");

        // What the Hangfire job email_report_{id} runs (SMTP is off in the default settings, so nothing is sent).
        await scope.ServiceProvider.GetRequiredService<ZaldeTec.Services.Interfaces.IEmailReportsService>()
            .SendMessageAsync(report.Id, admin.Id, ("http", server.Client.BaseAddress!.Authority), new System.Globalization.CultureInfo("en-US"));

        var history = await controller.GetHistory(report.Id, CancellationToken.None);
        var log = Assert.Single(Assert.IsType<EmailReportLogsArrayResponse>(ProcessJobData.Unwrap(history).Value).Data);
        Assert.Equal((report.Id, "admin", "EmailReport.Success", false), (log.EmailReportId, log.Sender, log.Status, log.HasDetails));

        var unknown = await controller.GetHistoryDetails(report.Id, 987654, CancellationToken.None);
        Assert.NotEqual(200, ProcessJobData.Unwrap(unknown).Status);

        // With SMTP on (through the settings page, pointed at a local SMTP sink), the report saved with "send now" is run by
        // the server's Hangfire job: it counts the recipients, prints the dashboard's page of the server (its address taken
        // from the request; no web client here, so an error page) under a report token of the sender, and mails the PDF.
        using var sink = new ZaldeTec.Tests.Mails.SmtpSink();
        var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        var settings = JsonSerializer.Deserialize<AllSettings>(JsonSerializer.Serialize(settingsService.GetAllSettings()))!;
        var smtp = settings.SMTP.Settings;
        (smtp.Enabled.Value, smtp.Server.Value, smtp.Port.Value, smtp.From.Value) = ("true", "127.0.0.1", sink.Port.ToString(), "reports@zaldetec.test");
        var settingsController = JobControllers.Create<SettingsApiController>(scope);
        var (status, body) = JobControllers.Read(await settingsController.UpdateSettings(settings), settingsController.Response);
        Assert.True(status == 200, body.ToString());
        try
        {
            request.NeedSend = true;
            Assert.Equal(200, ProcessJobData.Unwrap(await controller.Update(report.Id, request, CancellationToken.None)).Status);

            ZaldeTec.Database.Entities.Reports.Mail.EmailReportLog? run = null;
            for (var i = 0; i < 120 && run is null; i++, await Task.Delay(500))
                run = await db.EmailReportLogs.AsNoTracking().Where(l => l.EmailReportId == report.Id).OrderBy(l => l.Id).Skip(1).FirstOrDefaultAsync();
            Assert.NotNull(run);
            Assert.True(run.Status == "EmailReport.Success", string.Join(" | ", run.Details.Select(d => d.Log)));
            // The recipients (the admin, by the report's user filter), the PDF's time, the sending status, the count sent.
            Assert.Equal(4, run.Details.Count);
            Assert.Equal(["reports@zaldetec.test", admin.Email], sink.Recipients);
            var mail = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sink.Data)));
            var pdf = Assert.Single(mail.Attachments.OfType<MimeKit.MimePart>());
            using var content = new MemoryStream();
            await pdf.Content.DecodeToAsync(content);
            Assert.Equal(("application/pdf", "%PDF-"), (pdf.ContentType.MimeType, System.Text.Encoding.ASCII.GetString(content.ToArray(), 0, 5)));
        }
        finally
        {
            smtp.Enabled.Value = "false";
            settingsController = JobControllers.Create<SettingsApiController>(scope);
            await settingsController.UpdateSettings(settings);
        }
    }
}
