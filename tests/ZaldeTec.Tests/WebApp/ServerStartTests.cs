using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The web server's start (Program → Startup, <see cref="ServerFixture"/>) on an empty PostgreSQL database: the migrations run,
/// DbInitializer seeds the admin, the anonymous login-page settings answer, and signing in stops at
/// the licence check (the licence stand-in refuses every licence).
/// </summary>
[Collection("Server")]
public class ServerStartTests(ServerFixture server)
{
    [Fact]
    public async Task Server_starts_on_an_empty_database_and_sign_in_stops_at_the_licence()
    {
        var client = server.Client;

        var settings = await client.GetAsync("/api/v0/settings/login");
        Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
        Assert.Contains("\"adSettings\"", await settings.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v0/applications")).StatusCode);

        var wrongPassword = await client.PostAsJsonAsync("/api/v0/token", new { username = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Forbidden, wrongPassword.StatusCode);
        Assert.Contains("InvalidCredentials", await wrongPassword.Content.ReadAsStringAsync());

        var seededAdmin = await client.PostAsJsonAsync("/api/v0/token", new { username = "admin", password = "Admin1Default@" });
        Assert.Equal((HttpStatusCode)423, seededAdmin.StatusCode);
        Assert.Contains("InvalidLicense", await seededAdmin.Content.ReadAsStringAsync());
    }
}
