/*
 * Drives the users API controllers through the shared test server's services and reads the results
 * back from the same database through a context resolved from each test's scope. Every call runs
 * in a scope from CreateScopeAsync, signed in as the seeded admin. Rows are named with a
 * users-job- prefix because the database is shared by the whole "Server" collection and is not
 * reset between tests. The first test also runs, outside any request, the two jobs it expects
 * ChangeUser to enqueue. The last test goes through AdminUserApiController rather than
 * UsersApiController.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers.AdminApi;
using ZaldeTec.ApiControllers.Users;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// The Users job through the running server's services: UsersApiController.CreateUser (POST /api/v0/user-create)
/// and ChangeUser (POST /api/v0/user), signed in as the seeded admin.
/// </summary>
[Collection("Server")]
public class UsersTests(ServerFixture server)
{
    /// <summary>
    /// Used as both Password and PasswordConfirm so the two match; the second test appends "x" to
    /// the confirmation to make them differ.
    /// </summary>
    private const string Password = "Passw0rd!x";

    [Fact]
    public async Task CreateUser_stores_the_user_with_its_personal_folder_and_groups_and_ChangeUser_edits_it()
    {
        // The scope's HttpContext carries the admin's claims, which the controller built from this
        // scope sees as the current user.
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var sales = new Group { Name = "users-job-sales" };
        var support = new Group { Name = "users-job-support" };
        db.AddRange(sales, support);
        // Saved before the request so sales.Id and support.Id already hold their database values
        // when they go into the view models.
        await db.SaveChangesAsync();

        var created = await Controller(scope).CreateUser(new CreateUserViewModel
        {
            Name = "users-job-carol", Email = "carol@users.job", Password = Password, PasswordConfirm = Password,
            Groups = [sales.Id], ForceChangeOnLogin = true, IsActive = true
        });

        // The casts fail the test if the controller answered with anything other than a JsonResult
        // wrapping a SuccessWithDataResponse, for example an ErrorResponse.
        var view = Assert.IsType<SuccessWithDataResponse<UserViewModel>>(Assert.IsType<JsonResult>(created).Value).Data.Value;
        // DisplayName was not set in the request, so create must fill it from Name.
        Assert.Equal(("users-job-carol", "users-job-carol"), (view.Name, view.DisplayName));
        Assert.Equal(new[] { sales.Id }, view.Groups);
        // AsNoTracking reads the stored row instead of returning an instance this context may
        // already track.
        var stored = await db.Users.AsNoTracking().SingleAsync(u => u.Id == view.Id);
        Assert.Equal(("carol@users.job", true), (stored.Email, stored.IsActive));
        // Creating a user must also create a locked personal directory owned by that user.
        Assert.True(await db.Directories.AnyAsync(d => d.OwnerId == view.Id && d.DirectoryType == DirectoryType.Personal && d.Locked));
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>();
        Assert.True(await userManager.CheckPasswordAsync(stored, Password));
        // ForceChangeOnLogin = true is stored as a claim whose value is bool.ToString(), which is
        // "True".
        Assert.Contains(await userManager.GetClaimsAsync(stored), c => c.Type == "PasswordChangeRequired" && c.Value == "True");

        // The edit runs in a new scope, like a separate request, so its context shares no tracked
        // entities with the create's scope.
        await using var editScope = await server.CreateScopeAsync();
        // Groups lists only support, so the check below shows that the edit replaces the user's
        // memberships rather than adding to them.
        var edited = await Controller(editScope).ChangeUser(new EditUserViewModel
        {
            Id = view.Id, Name = "users-job-caroline", DisplayName = "Caroline", Email = "caroline@users.job",
            Groups = [support.Id], IsActive = false
        });

        var editedView = Assert.IsType<SuccessWithDataResponse<UserViewModel>>(edited.Value).Data.Value;
        Assert.Equal(("users-job-caroline", "Caroline", false), (editedView.Name, editedView.DisplayName, editedView.IsActive));
        // Discards whatever this context tracked from the first half, so the reads below see only
        // what the edit scope saved.
        db.ChangeTracker.Clear();
        stored = await db.Users.AsNoTracking().SingleAsync(u => u.Id == view.Id);
        Assert.Equal(("users-job-caroline", "Caroline", "caroline@users.job", false), (stored.UserName, stored.DisplayName, stored.Email, stored.IsActive));
        Assert.Equal(new[] { support.Id }, await db.UserGroupRelationships.Where(r => r.UserId == view.Id).Select(r => r.GroupId).ToArrayAsync());

        // The jobs ChangeUser enqueues, run as the Hangfire worker runs them: a scope of their own, no request.
        Task jobs;
        // SuppressFlow keeps AsyncLocal values, including the HttpContext that CreateScopeAsync
        // placed in IHttpContextAccessor, from flowing into Task.Run. The using ends before the
        // await because an AsyncFlowControl must be undone on the thread that created it.
        using (ExecutionContext.SuppressFlow())
            jobs = Task.Run(async () =>
            {
                // Built from the root provider instead of CreateScopeAsync, so no signed-in
                // HttpContext is set for the jobs.
                await using var jobScope = server.Factory.Services.CreateAsyncScope();
                await jobScope.ServiceProvider.GetRequiredService<IPutParticipantsInGroupsJob>().ExecuteAsync(view.Id);
                await jobScope.ServiceProvider.GetRequiredService<ISendUserInfoJob>().ExecuteAsync(view.Id);
            });
        // An exception from either job comes back through this await and fails the test; the jobs'
        // effects are not asserted.
        await jobs;
    }

    [Fact]
    public async Task CreateUser_refuses_a_mismatched_confirmation_and_a_used_email_and_creates_nothing()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>();
        // Frank is created directly through UserManager only so that his email is already taken
        // when CreateUser runs.
        Assert.True((await userManager.CreateAsync(new ZaldeTecUser("users-job-frank") { DisplayName = "Frank", Email = "frank@users.job", IsActive = true })).Succeeded);

        var controller = Controller(scope);
        var mismatch = await controller.CreateUser(new CreateUserViewModel
            { Name = "users-job-gina", Email = "gina@users.job", Password = Password, PasswordConfirm = Password + "x", IsActive = true });
        // On refusal the controller writes 400 into its own Response and returns a JsonResult
        // holding an ErrorResponse, rather than returning a BadRequest result.
        Assert.Equal(400, controller.Response.StatusCode);
        Assert.IsType<ErrorResponse>(Assert.IsType<JsonResult>(mismatch).Value);

        // The same controller is reused, so its Response still holds the earlier 400; resetting it
        // lets the next assertion prove that the second call set 400 on its own.
        controller.Response.StatusCode = 200;
        // The email differs from Frank's only in letter case, so the refusal shows that the
        // used-email check ignores case.
        var usedEmail = await controller.CreateUser(new CreateUserViewModel
            { Name = "users-job-gina", Email = "FRANK@users.job", Password = Password, PasswordConfirm = Password, IsActive = true });
        Assert.Equal(400, controller.Response.StatusCode);
        Assert.IsType<ErrorResponse>(Assert.IsType<JsonResult>(usedEmail).Value);

        // Neither refused attempt may leave a user behind.
        Assert.False(await db.Users.AnyAsync(u => u.UserName == "users-job-gina"));
    }

    [Fact]
    public async Task ChangeUser_refuses_the_name_of_another_user_unchanged_and_an_unknown_id_with_NotFound()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ZaldeTecUser>>();
        var hank = new ZaldeTecUser("users-job-hank") { DisplayName = "Hank", IsActive = true };
        Assert.True((await userManager.CreateAsync(hank)).Succeeded);

        var controller = Controller(scope);
        // "admin" is the seeded admin's user name, the default user of CreateScopeAsync, so the
        // name is already taken by another user.
        var taken = await controller.ChangeUser(new EditUserViewModel { Id = hank.Id, Name = "admin", DisplayName = "Not Hank", IsActive = false });
        Assert.Equal(400, controller.Response.StatusCode);
        Assert.IsType<ErrorResponse>(taken.Value);
        var stored = await db.Users.AsNoTracking().SingleAsync(u => u.Id == hank.Id);
        // The refused edit must change none of the fields it carried, not just the name.
        Assert.Equal(("users-job-hank", "Hank", true), (stored.UserName, stored.DisplayName, stored.IsActive));

        // A fresh controller, so the 404 read below cannot be left over from the previous call's
        // Response.
        var unknown = Controller(scope);
        await unknown.ChangeUser(new EditUserViewModel { Id = "users-job-nobody", Name = "users-job-nobody" });
        Assert.Equal(404, unknown.Response.StatusCode);
    }

    [Fact]
    public async Task BulkUpdateUsers_sets_the_groups_and_the_active_flag_of_every_chosen_user()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var oldGroup = new Group { Name = "users-job-bulk-old" };
        var newGroup = new Group { Name = "users-job-bulk-new" };
        db.AddRange(oldGroup, newGroup);
        // Ids are set explicitly so the queries and assertions below can use them as literals.
        db.Users.AddRange(
            new ZaldeTecUser("users-job-dave") { Id = "users-job-dave", DisplayName = "Dave", IsActive = false },
            new ZaldeTecUser("users-job-erin") { Id = "users-job-erin", DisplayName = "Erin", IsActive = false });
        await db.SaveChangesAsync();
        db.UserGroupRelationships.Add(new UserGroupRelationship { UserId = "users-job-dave", GroupId = oldGroup.Id });
        // A second save, because the relationship needs oldGroup.Id, which only holds its database
        // value after the first save.
        await db.SaveChangesAsync();

        var result = await JobControllers.Create<AdminUserApiController>(scope).BulkUpdateUsersAsync(new BulkUpdateUsersRequest
        {
            UsersIds = ["users-job-dave", "users-job-erin"], GroupsIds = [newGroup.Id], IsActive = true
        });

        var json = Assert.IsType<JsonResult>(result);
        // When the status is not 200, the assertion message shows the ErrorResponse's Error text.
        Assert.True(json.StatusCode == 200, (json.Value as ErrorResponse)?.Error);
        db.ChangeTracker.Clear();
        var users = await db.Users.AsNoTracking().Where(u => u.Id == "users-job-dave" || u.Id == "users-job-erin").ToListAsync();
        Assert.All(users, u => Assert.True(u.IsActive));
        var memberships = await db.UserGroupRelationships.Where(r => r.UserId == "users-job-dave" || r.UserId == "users-job-erin")
            .OrderBy(r => r.UserId).Select(r => new { r.UserId, r.GroupId }).ToListAsync();
        // Dave started in oldGroup and Erin in none; afterwards each is in newGroup only, so the
        // bulk update replaces memberships. The rows are sorted by UserId so the order is fixed,
        // and anonymous objects compare by value.
        Assert.Equal([new { UserId = "users-job-dave", GroupId = newGroup.Id }, new { UserId = "users-job-erin", GroupId = newGroup.Id }], memberships);
    }

    /// <summary>
    /// Every UsersApiController here is built through JobControllers.Create from the given scope.
    /// </summary>
    private static UsersApiController Controller(AsyncServiceScope scope) => JobControllers.Create<UsersApiController>(scope);
}
