using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using Xunit;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The web server's start (Program → Startup) on an empty PostgreSQL database: the migrations run,
/// DbInitializer seeds the admin, the anonymous login-page settings answer, and signing in stops at
/// the licence check (the licence stand-in refuses every licence).
/// </summary>
public class ServerStartTests
{
    private const string Database = "zaldetec_start_tests";

    [Fact]
    public async Task Server_starts_on_an_empty_database_and_sign_in_stops_at_the_licence()
    {
        await RecreateDatabaseAsync();
        var connection = $"Host=localhost;Port=5432;Database={Database};Username=zaldetec;Password=zaldetec";
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseEnvironment("Test");
            builder.UseSetting("Db:ConnectionStrings:PostgreSqlConnection", connection);
            builder.UseSetting("Db:ConnectionStrings:PostgreSqlDataProtectionKeysConnection", connection);
            builder.UseSetting("Db:DataWarehouse:PostgreSqlConnection", connection);
        });
        using var client = factory.CreateClient();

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

    private static async Task RecreateDatabaseAsync()
    {
        await using var connection = new NpgsqlConnection("Host=localhost;Port=5432;Database=postgres;Username=zaldetec;Password=zaldetec");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = $"DROP DATABASE IF EXISTS {Database} WITH (FORCE); CREATE DATABASE {Database};";
        await command.ExecuteNonQueryAsync();
    }
}
