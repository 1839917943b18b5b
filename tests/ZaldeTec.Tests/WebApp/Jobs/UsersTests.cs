using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.Users;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// The Users job through the running server's services: UsersApiController.CreateUser (POST /api/v0/user-create)
/// and ChangeUser (POST /api/v0/user), signed in as the seeded admin.
/// </summary>
[Collection("Server")]
public class UsersTests(ServerFixture server)
{
    private const string Password = "Passw0rd!x";

    [Fact]
    public async Task CreateUser_stores_the_user_with_its_personal_folder_and_groups_and_ChangeUser_edits_it()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var sales = new Group { Name = "users-job-sales" };
        var support = new Group { Name = "users-job-support" };
        db.AddRange(sales, support);
        await db.SaveChangesAsync();

        var created = await Controller(scope).CreateUser(new CreateUserViewModel
        {
            Name = "users-job-carol", Email = "carol@users.job", Password = Password, PasswordConfirm = Password,
            Groups = [sales.Id], ForceChangeOnLogin = true, IsActive = true
        });

        var view = Assert.IsType<SuccessWithDataResponse<UserViewModel>>(Assert.IsType<JsonResult>(created).Value).Data.Value;
        Assert.Equal(("users-job-carol", "users-job-carol"), (view.Name, view.DisplayName));
        Assert.Equal(new[] { sales.Id }, view.Groups);
        var stored = await db.Users.AsNoTracking().SingleAsync(u => u.Id == view.Id);
        Assert.Equal(("carol@users.job", true), (stored.Email, stored.IsActive));
        Assert.True(await db.Directories.AnyAsync(d => d.OwnerId == view.Id && d.DirectoryType == DirectoryType.Personal && d.Locked));
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>();
        Assert.True(await userManager.CheckPasswordAsync(stored, Password));
        Assert.Contains(await userManager.GetClaimsAsync(stored), c => c.Type == "PasswordChangeRequired" && c.Value == "True");

        await using var editScope = await server.CreateScopeAsync();
        var edited = await Controller(editScope).ChangeUser(new EditUserViewModel
        {
            Id = view.Id, Name = "users-job-caroline", DisplayName = "Caroline", Email = "caroline@users.job",
            Groups = [support.Id], IsActive = false
        });

        var editedView = Assert.IsType<SuccessWithDataResponse<UserViewModel>>(edited.Value).Data.Value;
        Assert.Equal(("users-job-caroline", "Caroline", false), (editedView.Name, editedView.DisplayName, editedView.IsActive));
        db.ChangeTracker.Clear();
        stored = await db.Users.AsNoTracking().SingleAsync(u => u.Id == view.Id);
        Assert.Equal(("users-job-caroline", "Caroline", "caroline@users.job", false), (stored.UserName, stored.DisplayName, stored.Email, stored.IsActive));
        Assert.Equal(new[] { support.Id }, await db.UserGroupRelationships.Where(r => r.UserId == view.Id).Select(r => r.GroupId).ToArrayAsync());
    }

    private static UsersApiController Controller(AsyncServiceScope scope)
    {
        var controller = ActivatorUtilities.CreateInstance<UsersApiController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!
        };
        return controller;
    }
}
