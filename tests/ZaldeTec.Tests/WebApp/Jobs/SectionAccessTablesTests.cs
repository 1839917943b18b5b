/*
 * Builds a loaded data set inside an application's model through ModelDataSetup, then calls the
 * model and section-access controllers directly in the same scope. The first test reads the
 * model's tables and expects the lone data set, which has no relationships, to be offered for
 * conversion. The second test converts it and checks the stored access table's fields. It then
 * reads the warehouse copy over a direct PostgreSQL connection, taking the schema from the
 * DwhSchema parameter and the table name from DwhTableNameHelper.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Section access tables (SectionAccessTablesApiController, SectionAccessTablesService): which data sets of a model
/// may be turned into an access table, and the transformation (POST dataset/{id}/tosac), which copies the data set's
/// warehouse table into the section-access schema.
/// </summary>
[Collection("Server")]
public class SectionAccessTablesTests(ServerFixture server)
{
    [Fact]
    public async Task A_data_set_of_a_model_without_relationships_may_become_an_access_table()
    {
        await using var scope = await server.CreateScopeAsync();
        var dataSet = await ModelDataSetup.CreateLoadedDataSetAsync(scope, "AccessRows", ("North", 1m));
        var application = await ModelDataSetup.CreateApplicationAsync(scope, "Model with access rows");
        await ModelDataSetup.AddToModelAsync(scope, application, dataSet);

        // GET /api/v0/model?application_id=...: the model's table offers the "to section access" action.
        var result = await JobControllers.Create<ModelsApiController>(scope).GetApplicationDataSets(application.ExternalId);
        // Both IsType calls fail the test unless the action returns an OkObjectResult whose value
        // is an ApplicationModel.
        var model = Assert.IsType<ApplicationModel>(Assert.IsType<OkObjectResult>(result).Value);
        // Assert.Single with a predicate demands exactly one table with the data set's Id and
        // returns it for the flag check.
        Assert.True(Assert.Single(model.Tables, t => t.Id == dataSet.Id).IsToSacPossible);
    }

    [Fact]
    public async Task A_loaded_data_set_becomes_an_access_table_with_a_copy_of_its_rows()
    {
        await using var scope = await server.CreateScopeAsync();
        var dataSet = await ModelDataSetup.CreateLoadedDataSetAsync(scope, "SacRows", ("North", 1m), ("South", 2m));
        var application = await ModelDataSetup.CreateApplicationAsync(scope, "Model turned to access");
        await ModelDataSetup.AddToModelAsync(scope, application, dataSet);

        var controller = JobControllers.Create<SectionAccessTablesApiController>(scope);
        // The data set is named by its Id in the route, and the application by its external Guid
        // in the body.
        var (status, body) = JobControllers.Read(await controller.TransformDataSetToSectionAccessTableAsync(dataSet.Id,
            new TransformDataSetToSectionAccessTableViewModel { ApplicationId = application.ExternalId }, CancellationToken.None), controller.Response);
        Assert.True(status == 200, body.ToString());

        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var table = await db.SectionAccessTables.AsNoTracking().Include(t => t.Fields).Include(t => t.Parameters)
            .SingleAsync(t => t.ApplicationId == application.Id);
        // Order sorts the aliases, so the comparison ignores the order in which fields were
        // stored; the aliases are the renamed warehouse columns.
        Assert.Equal(["Amount", "Region"], table.Fields!.Select(f => f.ColumnAlias).Order());
        // The copy's DwhSchema parameter names the section-access schema that holds its warehouse table (a quoted identifier).
        var schema = '"' + table.Parameters!.Single(p => p.Name == "DwhSchema").Value!.Trim('"') + '"';
        await using var connection = new NpgsqlConnection(ServerFixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Region is quoted because it carries a capital letter, and PostgreSQL folds unquoted
        // identifiers to lower case.
        command.CommandText = $"SELECT \"Region\" FROM {schema}.{DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(table.Id)} ORDER BY 1";
        var regions = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync()) regions.Add(reader.GetString(0));
        // ORDER BY 1 sorts on the only selected column, giving North then South for the two rows
        // loaded.
        Assert.Equal(["North", "South"], regions);
    }
}
