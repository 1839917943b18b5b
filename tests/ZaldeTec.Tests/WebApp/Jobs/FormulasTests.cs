/*
 * Checks the formula endpoints on an application whose model holds a loaded data set; the setup
 * comes from the statically imported ModelDataSetup helpers. The first test compares the full list
 * of aggregation functions with the list filtered by field type. The second test creates one
 * formula and is then refused three more for a clashing title, an unknown data set and a syntax
 * error. Afterwards it checks that only the first formula was stored and that the parse tree
 * endpoint returns a PlantUML mind map.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Formula;
using static ZaldeTec.Tests.WebApp.Jobs.ModelDataSetup;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Formulas (Formulas/FormulasApiController): <c>GET /api/v0/functions</c>, <c>POST /api/v0/formula</c> and
/// <c>POST /api/v0/testformula/{appId}</c> on an application whose model holds a loaded data set.
/// </summary>
[Collection("Server")]
public class FormulasTests(ServerFixture server)
{
    [Fact]
    public async Task Aggregation_functions_are_listed_and_filtered_by_field_type()
    {
        await using var scope = await server.CreateScopeAsync();
        var formulas = JobControllers.Create<FormulasApiController>(scope);

        // A null field type asks for every function; the value is serialized to JSON so its names
        // can be searched as text, ignoring case.
        var all = Json(((ObjectResult)formulas.GetAggregationFunctions(null)).Value);
        Assert.Contains("Sum", all, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Count", all, StringComparison.OrdinalIgnoreCase);

        var forStrings = formulas.GetAggregationFunctions(DataSetFieldDataType.String);
        Assert.Equal(200, StatusOf(forStrings));
        // Filtering by String must return a shorter JSON text than the full list, so at least part
        // of the list is filtered out.
        Assert.True(Json(((ObjectResult)forStrings).Value).Length < all.Length);
    }

    [Fact]
    public async Task A_formula_is_created_once_per_title_and_its_tree_is_drawn()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var app = await CreateApplicationAsync(scope, "Formulas app");
        // A data set named F_Sales with two loaded rows, which the formulas below refer to as
        // 'F_Sales'.
        var sales = await CreateLoadedDataSetAsync(scope, "F_Sales", ("North", 10), ("South", 7));
        // The data set must be in the application's model before any formula can name it.
        await AddToModelAsync(scope, app, sales);
        var formulas = JobControllers.Create<FormulasApiController>(scope);

        var created = await formulas.CreateFormula(new FormulaViewModel
        {
            ApplicationId = app.ExternalId, Title = "Total", Formula = "Sum('F_Sales'[Amount])",
        }, CancellationToken.None);
        Assert.True(StatusOf(created) == 200, Json(created));
        var stored = await db.ExpressionApplicationReferences.Include(r => r.Expression).SingleAsync(r => r.ApplicationId == app.Id);
        Assert.Equal(("Total", "Sum('F_Sales'[Amount])"), (stored.Expression.Title, stored.Expression.FormulaText));

        // "total" differs from the existing "Total" only in case and is still refused with 400, so
        // title uniqueness ignores case.
        var sameTitle = await formulas.CreateFormula(new FormulaViewModel
        {
            ApplicationId = app.ExternalId, Title = "total", Formula = "Count('F_Sales'[Region])",
        }, CancellationToken.None);
        Assert.Equal(400, StatusOf(sameTitle));
        // A well-formed formula that names a data set missing from the model answers 404 rather
        // than 400.
        var unknownDataSet = await formulas.CreateFormula(new FormulaViewModel
        {
            ApplicationId = app.ExternalId, Title = "Other", Formula = "Sum('Nowhere'[Amount])",
        }, CancellationToken.None);
        Assert.Equal(404, StatusOf(unknownDataSet));
        // The closing parenthesis is missing, so parsing fails and the answer is 400.
        var broken = await formulas.CreateFormula(new FormulaViewModel
        {
            ApplicationId = app.ExternalId, Title = "Broken", Formula = "Sum('F_Sales'[Amount]",
        }, CancellationToken.None);
        Assert.Equal(400, StatusOf(broken));
        // Only the first formula was stored; none of the three refused calls left a reference.
        Assert.Equal(1, await db.ExpressionApplicationReferences.CountAsync(r => r.ApplicationId == app.Id));

        // The parse tree comes back as a file stream of PlantUML text.
        var tree = Assert.IsType<FileStreamResult>(await formulas.TestFormulaAsync("Sum('F_Sales'[Amount])", app.ExternalId, CancellationToken.None));
        var plantUml = await new StreamReader(tree.FileStream, Encoding.UTF8).ReadToEndAsync();
        Assert.StartsWith("@startmindmap", plantUml);
        // At least two lines carry " Uid=", so the drawn tree has more than a single line with
        // that marker.
        Assert.True(plantUml.Split('\n').Count(l => l.Contains(" Uid=")) >= 2, plantUml);
        // The same syntax error that CreateFormula refused is refused here with 400 as well.
        Assert.Equal(400, StatusOf(await formulas.TestFormulaAsync("Sum('F_Sales'[Amount]", app.ExternalId, CancellationToken.None)));
    }
}
