/*
 * Sends real HTTP requests through the test server's client, which carries no sign-in, then reads
 * the audit lists through AuditApiController in a server scope. A unique query value and an
 * unknown user name pick out this test's records among those every other test leaves behind. The
 * asserts check which fields the middleware and the sign-in fill in.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.Audit;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Audit and logs: AuditApiMiddleware writes a row for every /api/v0 call, a refused sign-in writes a
/// security record, and AuditApiController lists both to the admin.
/// </summary>
[Collection("Server")]
public class AuditTests(ServerFixture server)
{
    private static AuditApiController Controller(AsyncServiceScope scope) => JobControllers.Create<AuditApiController>(scope);

    [Fact]
    public async Task Api_calls_are_recorded_by_the_middleware_and_listed()
    {
        // The query value "j6" tags this call, so its audit record can be told apart from every
        // other call to the same path.
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/api/v0/settings/login?auditProbeId=j6")).StatusCode);
        // This path needs sign-in, so the client without a token gets 401, and the middleware
        // should record the call as failed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/api/v0/background-processes/types")).StatusCode);

        await using var scope = await server.CreateScopeAsync();
        // A page of up to 1000 rows, so that the records from this test are on the first page
        // despite those written by other tests.
        var result = await Controller(scope).GetApiAuditRecords(new ApiAuditRecordPageRequest(1, 1000, null, null, null));

        var records = Assert.IsType<PagedList<ApiAuditViewModel>>(Assert.IsType<OkObjectResult>(result).Value).Data;
        var read = Assert.Single(records, r => r.OperationObject == "/api/v0/settings/login" && r.OperationObjectParams == "?auditProbeId=j6");
        // With no signed-in user the record's UserName is "Unauthorized". The probe value is also
        // stored as OperationObjectId.
        Assert.Equal(("Success", "Unauthorized", "j6"), (read.OperationResult, read.UserName, read.OperationObjectId));
        var refused = Assert.Single(records, r => r.OperationObject == "/api/v0/background-processes/types");
        Assert.Equal(("Failed", "Unauthorized"), (refused.OperationResult, refused.Message));
    }

    [Fact]
    public async Task A_refused_sign_in_is_a_security_record()
    {
        // A user name that exists nowhere else, so the security record this refusal writes is the
        // only one matching it.
        var response = await server.Client.PostAsJsonAsync("/api/v0/token", new { username = "nobody-j6", password = "wrong" });
        Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);

        await using var scope = await server.CreateScopeAsync();
        var result = await Controller(scope).GetSecurityAuditRecords(new SecurityAuditRecordPageRequest(1, 1000, null, null, null));

        var records = Assert.IsType<PagedList<SecurityAuditViewModel>>(Assert.IsType<OkObjectResult>(result).Value).Data;
        var record = Assert.Single(records, r => r.OperationObjectName == "nobody-j6");
        Assert.Equal("Failed", record.OperationResult);
    }
}
