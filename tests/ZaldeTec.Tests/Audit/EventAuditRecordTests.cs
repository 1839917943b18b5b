/*
 * Runs the audit service against a real local PostgreSQL database to check which event audit
 * records it stores. Request builds an HTTP context for a user named anna and adds a Referer
 * header only for a browser request. The database is deleted before the test and again in finally,
 * so each run starts empty.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZaldeTec.Audit.Services;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Tests.Database;

namespace ZaldeTec.Tests.Audit;

public class EventAuditRecordTests
{
    private static HttpContextAccessor Request(bool fromBrowser)
    {
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "anna")], "test")) };
        if (fromBrowser)
            http.Request.Headers.Referer = "http://localhost/";
        return new HttpContextAccessor { HttpContext = http };
    }

    [Fact]
    public async Task Stores_an_event_of_a_browser_request_with_its_result_text_and_skips_other_requests()
    {
        using var context = ContextFactory.Create(database: "zaldetec_tests_audit");
        context.Database.EnsureDeleted();
        try
        {
            context.Database.EnsureCreated();

            // No UserManager: the user lookup fails and the name stands in for the id.
            await new AuditService(context, null, Request(fromBrowser: true), null)
                .AddEventAuditRecordAsync(LoggableAction.ExportData, "dashboard", "Sales", 7, "Failed", "Export failed");
            // This call repeats the same action without a Referer, and the single row read below
            // shows that it stores nothing.
            await new AuditService(context, null, Request(fromBrowser: false), null)
                .AddEventAuditRecordAsync(LoggableAction.ExportData, "dashboard", "Sales", 8, "Success", null);

            var record = Assert.Single(await context.EventAuditRecords.AsNoTracking().ToListAsync());
            // The int object id 7 comes back as the text "7". Because only the browser call wrote
            // a row, its Failed result is the one read here.
            Assert.Equal(("anna", "anna", "7", "Failed"), (record.UserId, record.UserName, record.OperationObjectId, record.OperationResult));
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }
}
