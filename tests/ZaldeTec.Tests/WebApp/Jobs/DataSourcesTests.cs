/*
 * Runs DataSourcesApiController's actions for PostgreSQL sources against the test database. Each
 * test opens a service scope from the shared "Server" fixture, builds controllers on it with
 * JobControllers.Create and calls the actions directly. Sources are made through
 * DataJobs.CreatePostgresSourceAsync. Results are checked through the action results and also
 * through ZaldeTecDatabaseContext rows read in the same scope. Connectivity checks are judged by
 * the response status and by words found in the serialized result.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Data sources: a PostgreSQL source on the test database (DataSourcesApiController).</summary>
[Collection("Server")]
public class DataSourcesTests(ServerFixture server)
{
    [Fact]
    public async Task A_PostgreSQL_source_is_created_and_its_connection_checks()
    {
        // The controllers and the database context both come from this scope, so the rows the
        // controller writes can be read back below.
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<DataSourcesApiController>(scope);

        // POST /api/v0/datasource-check with the form of a new source.
        var check = await controller.CheckConnectivity(JsonSerializer.SerializeToElement(new
        {
            datasource_type_id = (int)DataSourceType.PostgreSQL,
            @params = DataJobs.SourceParams(),
        }), default);
        // The status is read from the controller's Response, where the action sets it; the body is
        // taken separately from check.Value.
        Assert.Equal(200, controller.Response.StatusCode);
        // The match is a case-insensitive substring of the whole serialized body, so it passes
        // whichever property carries the word.
        Assert.Contains("success", JsonSerializer.Serialize(check.Value), StringComparison.OrdinalIgnoreCase);

        var id = await DataJobs.CreatePostgresSourceAsync(scope, "Sales database");

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // Include loads the parameters so the single-parameter check below sees them; SingleAsync
        // throws if no source, or more than one, has this id.
        var source = await db.DataSources.Include(s => s.Parameters).SingleAsync(s => s.Id == id);
        // The tuple checks the stored type and its category in one assertion.
        Assert.Equal((DataSourceType.PostgreSQL, DataSourceCategory.DB), (source.DataSourceType, source.Category));
        // Only the encrypted connection string is stored, not the password in plain text.
        var stored = Assert.Single(source.Parameters);
        // The form's separate connection parameters end up as exactly one stored parameter with
        // this name.
        Assert.Equal("ConnectionString", stored.Name);
        Assert.DoesNotContain("zaldetec", stored.Value);

        // GET /api/v0/datasource-check-existing reads the stored connection string back.
        var existing = await JobControllers.Create<DataSourcesApiController>(scope).CheckConnectivity(id);
        // A fresh controller is built for this call, so its response is separate from the first
        // check's response.
        Assert.Contains("success", JsonSerializer.Serialize(existing.Value), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_wrong_password_fails_the_check_and_a_duplicate_name_is_refused()
    {
        await using var scope = await server.CreateScopeAsync();
        var controller = JobControllers.Create<DataSourcesApiController>(scope);
        var check = await controller.CheckConnectivity(JsonSerializer.SerializeToElement(new
        {
            datasource_type_id = (int)DataSourceType.PostgreSQL,
            @params = DataJobs.SourceParams(password: "wrong"),
        }), default);
        // A refused check sets 400 on the response, and the serialized body names the failing
        // part.
        Assert.Equal(400, controller.Response.StatusCode);
        Assert.Contains("password", JsonSerializer.Serialize(check.Value), StringComparison.OrdinalIgnoreCase);

        // The helper stores the first "Twice" source; the controller call below reuses the name
        // with otherwise valid parameters.
        await DataJobs.CreatePostgresSourceAsync(scope, "Twice");
        var again = await JobControllers.Create<DataSourcesApiController>(scope).CreateDataSourceAsync(
            new ViewModels.DataSource.CreateDataSourceRequest { Name = "Twice", TypeId = (int)DataSourceType.PostgreSQL, Params = DataJobs.SourceParams() });
        // A duplicate name comes back as BadRequestObjectResult rather than as a status set on the
        // response.
        Assert.IsType<BadRequestObjectResult>(again);
    }

    [Fact]
    public async Task The_create_form_offers_the_source_types_and_the_model_list_needs_no_search_text()
    {
        // The "sales" table must exist in the source database before a data set can be defined on
        // it; load: false creates the set without loading it.
        await DataJobs.CreateSourceTableAsync("sales");
        await using var scope = await server.CreateScopeAsync();
        var sourceId = await DataJobs.CreatePostgresSourceAsync(scope, "Listed source");
        await DataSetsTests.CreateSalesDataSetAsync(scope, sourceId, "Listed sales", load: false);

        // GET /api/v0/datasource-types: the types the admin may create a source of (stubs checked for Create).
        var (status, types) = JobControllers.Read(await JobControllers.Create<DataSourcesApiController>(scope).GetDataSourceTypesAsync());
        Assert.Equal(200, status);
        // This only requires PostgreSQL to be among the offered types, so adding more types does
        // not break it.
        Assert.Contains(types.EnumerateArray(), t => t.GetProperty("Type").GetInt32() == (int)DataSourceType.PostgreSQL);

        // POST /api/v0/data-model/sources/list without a search text lists the sources of readable data sets.
        var (listStatus, list) = JobControllers.Read(await JobControllers.Create<DataSourcesApiController>(scope)
            .GetPaginatedDataSources(new DataSourcePageRequest(1, 50, null, null, null, [])));
        // The body is the failure message, so a non-200 answer shows its error.
        Assert.True(listStatus == 200, list.ToString());
        // Paging is 1 and 50, which is enough here for the source created above to appear in Data.
        Assert.Contains(list.GetProperty("Data").EnumerateArray(), s => s.GetProperty("Id").GetInt32() == sourceId);
    }

    [Fact]
    public async Task A_source_without_data_sets_is_deleted()
    {
        await using var scope = await server.CreateScopeAsync();
        var id = await DataJobs.CreatePostgresSourceAsync(scope, "Source to delete");

        // DELETE /api/v0/datasource?datasource_id=... (its sub-data-set tree nodes are looked up with an enum/entity Contains).
        var result = await JobControllers.Create<DataSourcesApiController>(scope).DeleteDataSource(id);
        // A result with no explicit status code is also accepted as success.
        Assert.True(result.StatusCode is null or 200, JsonSerializer.Serialize(result.Value));
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        // The row is checked directly, so the assertion does not rest on the action's answer
        // alone.
        Assert.False(await db.DataSources.AnyAsync(s => s.Id == id));
    }
}
