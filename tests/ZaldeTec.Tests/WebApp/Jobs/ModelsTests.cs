/*
 * Calls ModelsApiController directly, made by JobControllers.Create inside a service scope, on
 * applications and warehouse-loaded data sets built by ModelDataSetup. Each test first makes an
 * application, loads source tables through the ETL and adds them to the model. That way
 * relationship and replace calls find data sets whose Region and Amount fields already exist.
 * Outcomes are read from the action results, through StatusOf and Json, and from the same scope's
 * database context. After a bulk update or a replacement, the change tracker is cleared before
 * rereading. The info test builds its data in one scope and queries in a fresh one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using static ZaldeTec.Tests.WebApp.Jobs.ModelDataSetup;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Models and relationships (Models/ModelsApiController): <c>POST /api/v0/model</c> adds loaded data sets to an
/// application's model, <c>POST /api/v0/model-relationship</c> links two of its data sets by a field each,
/// <c>POST /api/v0/model/{appId}/replace-dataset</c> puts another data set in the place of one of the model.
/// </summary>
[Collection("Server")]
public class ModelsTests(ServerFixture server)
{
    [Fact]
    public async Task Data_sets_join_the_model_and_a_relationship_links_them()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var app = await CreateApplicationAsync(scope, "Models app");
        var sales = await CreateLoadedDataSetAsync(scope, "M_Sales", ("North", 10), ("North", 5), ("South", 7));
        var targets = await CreateLoadedDataSetAsync(scope, "M_Targets", ("North", 100), ("South", 50));

        await AddToModelAsync(scope, app, sales, targets);

        // The expected order assumes sales received the lower Id, as it was created before
        // targets.
        Assert.Equal(new[] { sales.Id, targets.Id },
            await db.ApplicationDataSets.Where(x => x.ApplicationId == app.Id).OrderBy(x => x.DataSetId).Select(x => x.DataSetId).ToArrayAsync());
        // Only the sales data source is checked, although each loaded data set was made with a
        // data source of its own.
        Assert.True(await db.ApplicationDataSources.AnyAsync(x => x.ApplicationId == app.Id && x.DataSourceId == sales.DataSourceId));

        var models = JobControllers.Create<ModelsApiController>(scope);
        var request = new RelationshipViewModel
        {
            ApplicationId = app.ExternalId,
            LeftDataSetId = sales.Id,
            LeftFieldId = sales.Fields.Single(f => f.ColumnAlias == "Region").Id,
            RightDataSetId = targets.Id,
            RightFieldId = targets.Fields.Single(f => f.ColumnAlias == "Region").Id,
            RelationType = ModelRelationshipType.ManyToOne,
        };
        // Both data set Ids are filled here, yet the refusal test below saves a first relationship
        // from field Ids alone and also gets 200.
        var created = await models.SaveModelRelationships(request, CancellationToken.None);
        Assert.True(StatusOf(created) == 200, Json(created));
        Assert.True(await db.ModelRelationshipsBase.AnyAsync(r => r.ApplicationId == app.Id
            && r.LeftFieldId == request.LeftFieldId && r.RightFieldId == request.RightFieldId));

        // GET /api/v0/model-relationships lists it.
        var listed = await models.GetModelRelationships(app.ExternalId, CancellationToken.None);
        // The listing may come back as an ObjectResult or a JsonResult; whichever it is, its
        // serialized value must contain the left field Id as text.
        Assert.Contains($"{request.LeftFieldId}", Json((listed as Microsoft.AspNetCore.Mvc.ObjectResult)?.Value ?? (listed as Microsoft.AspNetCore.Mvc.JsonResult)?.Value));
    }

    [Fact]
    public async Task A_relationship_is_refused_for_a_repeat_for_one_data_set_and_for_an_unknown_application()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var app = await CreateApplicationAsync(scope, "Models refusals app");
        var orders = await CreateLoadedDataSetAsync(scope, "M_Orders", ("North", 1));
        var regions = await CreateLoadedDataSetAsync(scope, "M_Regions", ("North", 2));
        await AddToModelAsync(scope, app, orders, regions);
        var models = JobControllers.Create<ModelsApiController>(scope);
        // Link builds a one-to-one relationship from two field Ids only, leaving both data set Ids
        // unset.
        RelationshipViewModel Link(int leftField, int rightField) => new()
        {
            ApplicationId = app.ExternalId, LeftFieldId = leftField, RightFieldId = rightField, RelationType = ModelRelationshipType.OneToOne,
        };
        int ordersRegion = orders.Fields.Single(f => f.ColumnAlias == "Region").Id;
        int regionsRegion = regions.Fields.Single(f => f.ColumnAlias == "Region").Id;

        Assert.Equal(200, StatusOf(await models.SaveModelRelationships(Link(ordersRegion, regionsRegion), CancellationToken.None)));
        // The identical pair a second time must be refused with some 4xx status.
        var repeat = await models.SaveModelRelationships(Link(ordersRegion, regionsRegion), CancellationToken.None);
        Assert.True(StatusOf(repeat) >= 400, Json(repeat));
        // Region and Amount both belong to orders, so this would link a data set to itself and
        // must also be refused.
        var sameDataSet = await models.SaveModelRelationships(
            Link(ordersRegion, orders.Fields.Single(f => f.ColumnAlias == "Amount").Id), CancellationToken.None);
        Assert.True(StatusOf(sameDataSet) >= 400, Json(sameDataSet));
        // A count of one shows that neither refused call stored a row.
        Assert.Equal(1, await db.ModelRelationshipsBase.CountAsync(r => r.ApplicationId == app.Id));

        var unknownApp = Link(ordersRegion, regionsRegion);
        // The fields stay valid and only the application Guid is new, so the 404 comes from the
        // unknown application.
        unknownApp.ApplicationId = Guid.NewGuid();
        Assert.Equal(404, StatusOf(await models.SaveModelRelationships(unknownApp, CancellationToken.None)));
    }

    [Fact]
    public async Task The_admin_changes_the_model_of_an_application_in_the_shared_folder()
    {
        // Outside a personal folder POST /api/v0/model rests on the model checker's Update alone
        // (ModelAccessChecker once handled only Create and Duplicate, so this was refused to everyone).
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var app = await CreateApplicationAsync(scope, "Models shared app");
        // Any shared folder will do; what matters is that the application leaves the admin's
        // personal folder.
        var shared = await db.Directories.FirstAsync(d => d.DirectoryType == DirectoryType.Shared);
        // ExecuteUpdateAsync writes the new folder straight to the database without going through
        // the entities tracked when the application was made.
        await db.Applications.Where(a => a.Id == app.Id).ExecuteUpdateAsync(u => u.SetProperty(a => a.DirectoryId, shared.Id));
        db.ChangeTracker.Clear(); // the controller reads the moved row, not the one tracked at creation
        var stock = await CreateLoadedDataSetAsync(scope, "M_Stock", ("North", 3));

        await AddToModelAsync(scope, app, stock);

        Assert.True(await db.ApplicationDataSets.AnyAsync(x => x.ApplicationId == app.Id && x.DataSetId == stock.Id));
    }

    [Fact]
    public async Task A_data_set_of_the_model_is_replaced_by_another_and_one_already_in_the_model_is_refused()
    {
        // The route's FromId (the data set in the model) and ToId (its replacement) reach ModelService in that order.
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var app = await CreateApplicationAsync(scope, "Models replace app");
        var sales = await CreateLoadedDataSetAsync(scope, "M_RSales", ("North", 10));
        var targets = await CreateLoadedDataSetAsync(scope, "M_RTargets", ("North", 100));
        var newTargets = await CreateLoadedDataSetAsync(scope, "M_RNewTargets", ("North", 200));
        await AddToModelAsync(scope, app, sales, targets);
        var models = JobControllers.Create<ModelsApiController>(scope);
        Assert.Equal(200, StatusOf(await models.SaveModelRelationships(new RelationshipViewModel
        {
            ApplicationId = app.ExternalId, RelationType = ModelRelationshipType.ManyToOne,
            LeftFieldId = sales.Fields.Single(f => f.ColumnAlias == "Region").Id, RightFieldId = targets.Fields.Single(f => f.ColumnAlias == "Region").Id,
        }, CancellationToken.None)));

        // Targets is the right end of the relationship saved above, so the replacement has to
        // carry that relationship over to newTargets.
        var replaced = await models.ReplaceDataSetAsync(new ReplaceDataSetInputViewModel { FromId = targets.Id, ToId = newTargets.Id }, app.ExternalId, CancellationToken.None);
        Assert.True(StatusOf(replaced) == 200, Json(replaced));
        // Clearing the tracker makes the queries below read the rows as the replacement stored
        // them.
        db.ChangeTracker.Clear();
        Assert.Equal(new[] { sales.Id, newTargets.Id },
            await db.ApplicationDataSets.Where(x => x.ApplicationId == app.Id).OrderBy(x => x.DataSetId).Select(x => x.DataSetId).ToArrayAsync());
        // The relationship now ends on the replacement's field of the same name.
        Assert.Equal(newTargets.Fields.Single(f => f.ColumnAlias == "Region").Id,
            (await db.ModelRelationshipsBase.SingleAsync(r => r.ApplicationId == app.Id)).RightFieldId);

        // Sales is already in the model, so putting it in newTargets' place is refused with 400
        // and the model keeps its two data sets.
        var intoModel = await models.ReplaceDataSetAsync(new ReplaceDataSetInputViewModel { FromId = newTargets.Id, ToId = sales.Id }, app.ExternalId, CancellationToken.None);
        Assert.Equal(400, StatusOf(intoModel));
        Assert.Equal(2, await db.ApplicationDataSets.CountAsync(x => x.ApplicationId == app.Id));
    }

    [Fact]
    public async Task The_model_state_is_read_for_the_requested_application_and_an_unknown_one_is_not_found()
    {
        // GET /api/v0/model/{id}/info in a request of its own: the state is that of the application it names.
        ZaldeTec.Database.Entities.Application app;
        // The setup scope is disposed before the query scope opens, so the info call runs with a
        // fresh context, as a separate request would.
        await using (var setup = await server.CreateScopeAsync())
        {
            app = await CreateApplicationAsync(setup, "Models info app");
            await AddToModelAsync(setup, app, await CreateLoadedDataSetAsync(setup, "M_Info", ("North", 1)));
        }
        await using var scope = await server.CreateScopeAsync();
        var models = JobControllers.Create<ModelsApiController>(scope);

        var info = await models.GetModelInfo(app.ExternalId, CancellationToken.None);
        Assert.True(StatusOf(info) == 200, Json(info));
        // A model with one loaded data set and no relationships must be reported valid.
        Assert.Contains("\"isValid\":true", Json((info as Microsoft.AspNetCore.Mvc.ObjectResult)?.Value));
        // A Guid naming no application yields 404 rather than an empty state.
        Assert.Equal(404, StatusOf(await models.GetModelInfo(Guid.NewGuid(), CancellationToken.None)));
    }
}
