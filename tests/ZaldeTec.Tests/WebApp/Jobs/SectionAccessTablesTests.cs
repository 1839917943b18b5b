using Microsoft.AspNetCore.Mvc;
using Xunit;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Section access tables (SectionAccessTablesApiController, SectionAccessTablesService): which data sets of a model
/// may be turned into an access table. The transformation itself copies the data set's warehouse table with
/// ClickHouse statements (CREATE DATABASE IF NOT EXISTS), so it cannot run on the PostgreSQL warehouse here.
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
        var result = await ModelDataSetup.Controller<ModelsApiController>(scope).GetApplicationDataSets(application.ExternalId);
        var model = Assert.IsType<ApplicationModel>(Assert.IsType<OkObjectResult>(result).Value);
        Assert.True(Assert.Single(model.Tables, t => t.Id == dataSet.Id).IsToSacPossible);
    }
}
