using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Data sources: a PostgreSQL source on the test database (DataSourcesApiController).</summary>
[Collection("Server")]
public class DataSourcesTests(ServerFixture server)
{
    [Fact]
    public async Task A_PostgreSQL_source_is_created_and_its_connection_checks()
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = DataJobs.Create<DataSourcesApiController>(scope);

        // POST /api/v0/datasource-check with the form of a new source.
        var check = await controller.CheckConnectivity(JsonSerializer.SerializeToElement(new
        {
            datasource_type_id = (int)DataSourceType.PostgreSQL,
            @params = DataJobs.SourceParams(),
        }), default);
        Assert.Equal(200, controller.Response.StatusCode);
        Assert.Contains("success", JsonSerializer.Serialize(check.Value), StringComparison.OrdinalIgnoreCase);

        var id = await DataJobs.CreatePostgresSourceAsync(scope, "Sales database");

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var source = await db.DataSources.Include(s => s.Parameters).SingleAsync(s => s.Id == id);
        Assert.Equal((DataSourceType.PostgreSQL, DataSourceCategory.DB), (source.DataSourceType, source.Category));
        // Only the encrypted connection string is stored, not the password in plain text.
        var stored = Assert.Single(source.Parameters);
        Assert.Equal("ConnectionString", stored.Name);
        Assert.DoesNotContain("zaldetec", stored.Value);

        // GET /api/v0/datasource-check-existing reads the stored connection string back.
        var existing = await DataJobs.Create<DataSourcesApiController>(scope).CheckConnectivity(id);
        Assert.Contains("success", JsonSerializer.Serialize(existing.Value), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_wrong_password_fails_the_check_and_a_duplicate_name_is_refused()
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = DataJobs.Create<DataSourcesApiController>(scope);
        var check = await controller.CheckConnectivity(JsonSerializer.SerializeToElement(new
        {
            datasource_type_id = (int)DataSourceType.PostgreSQL,
            @params = DataJobs.SourceParams(password: "wrong"),
        }), default);
        Assert.Equal(400, controller.Response.StatusCode);
        Assert.Contains("password", JsonSerializer.Serialize(check.Value), StringComparison.OrdinalIgnoreCase);

        await DataJobs.CreatePostgresSourceAsync(scope, "Twice");
        var again = await DataJobs.Create<DataSourcesApiController>(scope).CreateDataSourceAsync(
            new ViewModels.DataSource.CreateDataSourceRequest { Name = "Twice", TypeId = (int)DataSourceType.PostgreSQL, Params = DataJobs.SourceParams() });
        Assert.IsType<BadRequestObjectResult>(again);
    }
}
