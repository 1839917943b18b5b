/*
 * Creates a theme through the admin controller, checks the stored row and its flat configuration,
 * then pages themes through the user controller and finally repeats the name to see it refused.
 * Every call runs in one service scope, and each request gets a newly created controller whose
 * result JobControllers.Read turns into a status and a body.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Theme;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Themes: AdminThemesPageApiController (POST admin/themes) and UserThemesApiController (POST themes/list).</summary>
[Collection("Server")]
public class ThemesTests(ServerFixture server)
{
    [Fact]
    public async Task A_theme_created_on_the_admin_page_is_listed_to_the_user_and_its_name_is_not_taken_twice()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var admin = JobControllers.Create<AdminThemesPageApiController>(scope);
        var (status, body) = JobControllers.Read(await admin.CreateTheme(new AdminThemeRequest
        {
            Name = "Themes job: dark",
            Description = "dark background",
            FlatConfigs = JsonDocument.Parse("""{"background":"#000000"}"""),
        }), admin.Response);
        Assert.True(status == 200, body.ToString());
        var theme = await db.Themes.AsNoTracking().SingleAsync(t => t.Name == "Themes job: dark");
        // FlatConfigs is stored as a JSON document, so the colour is looked for in its raw text.
        Assert.Contains("#000000", theme.FlatConfigs!.RootElement.GetRawText());

        var user = JobControllers.Create<UserThemesApiController>(scope);
        (status, body) = JobControllers.Read(await user.GetAllThemesPaginatorAsync(
            new ThemePageRequest(1, 50, "Themes job", [], null), CancellationToken.None), user.Response);
        Assert.True(status == 200, body.ToString());
        Assert.Contains("Themes job: dark", body.ToString());

        admin = JobControllers.Create<AdminThemesPageApiController>(scope);
        // The second request carries only the same name; it is refused with 400 and the count of
        // themes by that name stays at one.
        Assert.Equal(400, JobControllers.Read(await admin.CreateTheme(new AdminThemeRequest { Name = "Themes job: dark" }), admin.Response).Status);
        Assert.Equal(1, await db.Themes.CountAsync(t => t.Name == "Themes job: dark"));
    }
}
