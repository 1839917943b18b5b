using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// One web server (Program → Startup, environment "Test") on a database created empty for the test run;
/// the tests of the collection "Server" share it. It listens on a port of the loopback address (Kestrel), so that
/// a browser started by the program (the PDF export's Chrome) can load its pages. <see cref="CreateScopeAsync"/> gives a request scope of
/// the program's services whose HttpContext carries a signed-in user, as the authentication middleware
/// would leave it.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>ZALDETEC_SERVER_TEST_DB names another database, so that two checkouts can run the tests at once.</summary>
    public static readonly string Database = Environment.GetEnvironmentVariable("ZALDETEC_SERVER_TEST_DB") ?? "zaldetec_server_tests";
    public static readonly string ConnectionString =
        $"Host=localhost;Port=5432;Database={Database};Username=zaldetec;Password=zaldetec";

    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public ServerFixture()
    {
        using (var connection = new NpgsqlConnection("Host=localhost;Port=5432;Database=postgres;Username=zaldetec;Password=zaldetec"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"DROP DATABASE IF EXISTS {Database} WITH (FORCE); CREATE DATABASE {Database};";
            command.ExecuteNonQuery();
        }
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseEnvironment("Test");
            // Added after appsettings.json, so these settings win over its connection strings.
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Db:ConnectionStrings:PostgreSqlConnection"] = ConnectionString,
                ["Db:ConnectionStrings:PostgreSqlDataProtectionKeysConnection"] = ConnectionString,
                ["Db:DataWarehouse:PostgreSqlConnection"] = ConnectionString,
            }));
        });
        Factory.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        Client = Factory.CreateClient();
    }

    /// <summary>A request scope signed in as <paramref name="userName"/> (the seeded admin by default).</summary>
    /// <remarks>Not an async method: IHttpContextAccessor keeps the context in an AsyncLocal, and a value set inside
    /// an async method does not flow back to its caller.</remarks>
    public Task<AsyncServiceScope> CreateScopeAsync(string userName = "admin")
    {
        var scope = Factory.Services.CreateAsyncScope();
        var user = scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>().FindByNameAsync(userName).GetAwaiter().GetResult()
                   ?? throw new InvalidOperationException($"no user {userName}");
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, user.UserName!),
            new Claim(ClaimTypes.NameIdentifier, user.Id),
        }, "Test");
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { User = new ClaimsPrincipal(identity), RequestServices = scope.ServiceProvider };
        return Task.FromResult(scope);
    }

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
    }
}

[CollectionDefinition("Server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
