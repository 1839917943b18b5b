using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Paginator;
using static ZaldeTec.Tests.WebApp.Jobs.ModelDataSetup;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Chart data: the query over the warehouse that <c>POST /api/v0/dashboard-item-data-load</c> runs once its sign-in
/// checks pass (DataSets/DataSetsApiController: the application's data container, then
/// IQueryDataService.PrepareDashboardItemResultAsync; the action itself reads the user from the request's JWT, which
/// cannot be had here, as sign-in stops at the licence), and <c>POST /api/v0/filter-options</c>
/// (FilterOptionsApiController) on an application whose model holds a loaded data set.
/// </summary>
[Collection("Server")]
public class ChartDataTests(ServerFixture server)
{
    [Fact]
    public async Task A_column_chart_sums_the_warehouse_rows_by_category()
    {
        await using var scope = await server.CreateScopeAsync();
        var app = await CreateApplicationAsync(scope, "Chart app");
        var sales = await CreateLoadedDataSetAsync(scope, "C_Sales", ("North", 10), ("North", 5), ("South", 7));
        await AddToModelAsync(scope, app, sales);
        var region = sales.Fields.Single(f => f.ColumnAlias == "Region");

        var container = scope.ServiceProvider.GetRequiredService<IApplicationDataContainer>();
        await container.InitializeAsync(app.Id, CancellationToken.None);
        var regionItem = new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Id = region.Id, Title = region.ColumnAlias, Key = "region" });
        var totalItem = new DataConfigItem(ConfigValueType.formula, new DataConfigItemProperties { Id = 0, Title = "Total", Formula = "Sum('C_Sales'[Amount])", Key = "total" });
        var dataConfigs = new Dictionary<string, DataConfig>
        {
            ["categories"] = new(GraphDataConfigSchemaType.dimensions, [regionItem]),
            ["values"] = new(GraphDataConfigSchemaType.measures, [totalItem]),
        };
        // As the request's JSON gives them: empty filter, drill, sort and hint lists.
        var additional = new DataConfigAdditional { DataFilters = [], DataFilterGroups = [], DataSort = [], AppliedDrill = [], CustomHints = [] };
        // The preparation of the action's ValidateAndPrepareInputDataAsync.
        var dataConfigService = scope.ServiceProvider.GetRequiredService<IDataConfigService>();
        var formulasService = scope.ServiceProvider.GetRequiredService<IFormulasService>();
        // The request's flat configs hold every item of the data configs by its key (as objects of their own, as the JSON gives them).
        var flat = dataConfigService.PrepareFlatDataConfigs(new Dictionary<string, DataConfigItem>
        {
            ["region"] = new(regionItem.Type, regionItem.Properties.DeepCopy()), ["total"] = new(totalItem.Type, totalItem.Properties.DeepCopy()),
        });
        dataConfigService.CheckDataConfigFieldsExistence(dataConfigs, additional);
        formulasService.PrepareDataConfigAdditional(dataConfigs, additional, app.Id, GraphType.column);
        formulasService.PrepareFormulasInDataConfig(dataConfigs, additional, app.Id, true, false);
        formulasService.PrepareDataFlatDataConfig(flat, additional, app.Id, true);

        var result = await scope.ServiceProvider.GetRequiredService<IQueryDataService>().PrepareDashboardItemResultAsync(
            dataConfigs, additional, null, app.Id, container.DataSource, GraphType.column, flat, false, CancellationToken.None);

        var data = Json(result.Data);
        // One category per region with the sum of its rows, the larger first (the default sort of the measure).
        var north = data.IndexOf("\"Name\":\"North\",\"Series\":[{\"Name\":\"Total\",\"Value\":\"15\"", StringComparison.Ordinal);
        var south = data.IndexOf("\"Name\":\"South\",\"Series\":[{\"Name\":\"Total\",\"Value\":\"7\"", StringComparison.Ordinal);
        Assert.True(north >= 0 && south > north, data);
    }

    [Fact]
    public async Task Filter_options_list_the_distinct_values_of_a_model_field_and_nothing_for_a_field_outside_it()
    {
        await using var scope = await server.CreateScopeAsync();
        var app = await CreateApplicationAsync(scope, "Filter options app");
        var sales = await CreateLoadedDataSetAsync(scope, "O_Sales", ("North", 10), ("North", 5), ("South", 7), ("West", 1));
        var other = await CreateLoadedDataSetAsync(scope, "O_Other", ("East", 1));
        await AddToModelAsync(scope, app, sales);
        var filterOptions = JobControllers.Create<FilterOptionsApiController>(scope);
        FilterOptionsInputPaginator Request(int fieldId) => new()
        {
            Pager = new Pager { CurrentPage = 1, CountOnPage = 50 },
            FilterOptionsInput = new FilterOptionsInput { ApplicationId = app.Id, FieldId = fieldId },
        };

        var options = await filterOptions.GetFilterOptions(Request(sales.Fields.Single(f => f.ColumnAlias == "Region").Id), 0, CancellationToken.None);
        var page = Assert.IsType<FilterResultPaginator>(ValueOf(options));
        Assert.Equal(new[] { "North", "South", "West" }, page.Options.Select(o => o.Value).Order());

        var outside = await filterOptions.GetFilterOptions(Request(other.Fields.Single(f => f.ColumnAlias == "Region").Id), 0, CancellationToken.None);
        var empty = Assert.IsType<FilterResultPaginator>(ValueOf(outside));
        Assert.Empty(empty.Options);
        Assert.NotEmpty(empty.Errors!);
    }

    [Fact]
    public async Task The_chart_query_of_an_unknown_dashboard_is_answered_404()
    {
        await using var scope = await server.CreateScopeAsync();
        var dataSets = JobControllers.Create<DataSetsApiController>(scope);

        var result = await dataSets.GetDataConfigsQueryResultAsync(new DashboardItemInputViewModelTyped
        {
            DashboardId = int.MaxValue, GraphType = GraphType.column, TypedDataConfig = [], FlatDataConfigs = [],
        }, 0, CancellationToken.None);

        Assert.Equal(404, StatusOf(result));
    }

    /// <summary>The action answers 200 with its page as a JsonResult or an OkObjectResult, depending on the branch.</summary>
    private static object? ValueOf(IActionResult result)
    {
        Assert.Equal(200, StatusOf(result));
        return result is JsonResult json ? json.Value : ((ObjectResult)result).Value;
    }
}
