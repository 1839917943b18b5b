/*
 * Exercises the anonymous licence routes through the test server's HTTP client, then opens a
 * service scope to check the database against each answer. The uid test compares the returned uid
 * with the stored licence configuration. It also expects the first upload to be allowed and the
 * cpmLicense object to be inactive. The upload test posts an unreadable file and then a form with
 * no file field. Each must get a 400 with its own error key, no user licence may be stored, and a
 * security audit record must note the missing file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Licences (UserLicensesApiController): the anonymous licence routes. The licence library's stand-in
/// refuses every licence, so the first upload is refused and the admin stays unlicensed.
/// </summary>
[Collection("Server")]
public class LicencesTests(ServerFixture server)
{
    [Fact]
    public async Task License_uid_gives_the_installation_uid_and_allows_the_first_upload()
    {
        var response = await server.Client.GetAsync("/api/v0/license-uid");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // The uid must equal LicenseUID of the row FirstAsync returns from BILicenseConfigs; with
        // no ordering given, this comparison is meaningful only while that table holds one row.
        Assert.Equal((await db.BILicenseConfigs.FirstAsync()).LicenseUID, json.RootElement.GetProperty("uid").GetString());
        Assert.True(json.RootElement.GetProperty("firstAllowed").GetBoolean());
        Assert.False(json.RootElement.GetProperty("cpmLicense").GetProperty("active").GetBoolean());
    }

    [Fact]
    public async Task License_first_refuses_an_invalid_licence_and_a_missing_file()
    {
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("not a licence"u8.ToArray()), "file", "admin.lic" },
        };
        var invalid = await server.Client.PostAsync("/api/v0/license-first", form);

        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("SufficientLicenseFileForAdministratorIsNotFound", await invalid.Content.ReadAsStringAsync());

        // The only field is named note, not file, so the form carries no licence file at all and
        // the answer names a different error key than for an invalid file.
        var noFile = await server.Client.PostAsync("/api/v0/license-first", new MultipartFormDataContent { { new StringContent("x"), "note" } });
        Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
        Assert.Contains("LicenseFileIsNotFound", await noFile.Content.ReadAsStringAsync());

        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        Assert.Empty(await db.UserLicenses.ToListAsync());
        Assert.Contains(await db.SecurityAuditRecords.Select(r => r.Message).ToListAsync(), m => m == "File is not found");
    }
}
