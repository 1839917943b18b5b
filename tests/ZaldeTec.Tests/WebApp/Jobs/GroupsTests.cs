/*
 * Checks the group endpoints of UserGroupsApiController against both the controller results and
 * the stored Group rows. The first test renames a group and then gives it a member and a security
 * rule whose user filter names it. It then checks that deleting the group removes the membership
 * and rewrites the rule's filter value. The second test seeds two groups directly through the
 * context and checks that both create and update refuse a name already in use, and that unknown
 * ids give 404. The ChangeTracker is cleared around controller calls so the reads see saved state
 * rather than entities this scope's context already tracks.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.UserGroup;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// The Groups job through the running server's services: UserGroupsApiController creates
/// (POST /api/v0/user-group), renames (PUT /api/v0/user-group/{id}) and deletes (DELETE /api/v0/user-group/{id})
/// a group, signed in as the seeded admin.
/// </summary>
[Collection("Server")]
public class GroupsTests(ServerFixture server)
{
    [Fact]
    public async Task A_group_is_created_renamed_and_deleted_with_its_memberships_and_rule_references()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var controller = Controller(scope);

        var created = await controller.CreateUserGroup(new InputUserGroupRequest { Name = "groups-job-analysts", Description = "first" });
        // Create answers with a JsonResult wrapping SuccessWithDataResponse, whose Data.Value
        // holds the new group and its Id.
        var group = Assert.IsType<SuccessWithDataResponse<UserGroupViewModel>>(Assert.IsType<JsonResult>(created).Value).Data.Value;
        Assert.Equal(("groups-job-analysts", "first"), (group.Name, group.Description));
        Assert.True(await db.Groups.AnyAsync(g => g.Id == group.Id && g.Name == "groups-job-analysts"));
        var all = Assert.IsAssignableFrom<IEnumerable<UserGroupViewModel>>(Assert.IsType<JsonResult>(await controller.GetAllUserGroupsAsync()).Value);
        Assert.Contains(all, g => g.Id == group.Id && g.Name == "groups-job-analysts");

        var updated = await controller.UpdateUserGroup(group.Id, new InputUserGroupRequest { Name = "groups-job-auditors", Description = "second" });
        Assert.Equal("groups-job-auditors", Assert.IsType<SuccessWithDataResponse<UserGroupViewModel>>(Assert.IsType<JsonResult>(updated).Value).Data.Value.Name);
        // The controller was built from this scope, so entities it touched may still be tracked;
        // clearing them makes the next read come from the database.
        db.ChangeTracker.Clear();
        var stored = await db.Groups.AsNoTracking().SingleAsync(g => g.Id == group.Id);
        Assert.Equal(("groups-job-auditors", "second"), (stored.Name, stored.Description));

        // A member and an access rule that names the group: deleting the group drops the membership
        // and writes the deleted-group marker into the rule's user filter.
        var adminId = (await db.Users.SingleAsync(u => u.UserName == "admin")).Id;
        // The membership and the rule are written directly through the context, so the delete
        // below must find them in the database.
        db.UserGroupRelationships.Add(new UserGroupRelationship { UserId = adminId, GroupId = group.Id });
        var rule = new SecurityRule
        {
            Name = "groups-job-rule", Description = "", ResourceType = ResourceType.Directory, ResourceFilter = [], AllowOperations = [AllowOperationType.Read],
            UserFilter = [new SecurityFilter { Attribute = "UserGroup.Name", FilterType = FilterType.@in, Values = ["groups-job-auditors", "other"] }],
            Enable = true, DateCreated = DateTime.UtcNow, ModifiedBy = "admin"
        };
        db.SecurityRules.Add(rule);
        await db.SaveChangesAsync();
        // Cleared so the delete loads the group, membership and rule fresh, not the instances
        // added above.
        db.ChangeTracker.Clear();

        var deleted = await controller.DeleteUserGroup(group.Id);

        Assert.Equal(200, StatusOf(deleted));
        db.ChangeTracker.Clear();
        Assert.False(await db.Groups.AnyAsync(g => g.Id == group.Id));
        Assert.False(await db.UserGroupRelationships.AnyAsync(r => r.GroupId == group.Id));
        // Only the deleted group's value becomes UserGroupService.DELETED_GROUP; "other" keeps its
        // place as the second value.
        Assert.Equal([UserGroupService.DELETED_GROUP, "other"], (await db.SecurityRules.AsNoTracking().SingleAsync(r => r.Id == rule.Id)).UserFilter[0].Values);
    }

    [Fact]
    public async Task Group_names_stay_unique_and_a_missing_group_gives_NotFound()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var first = new Group { Name = "groups-job-first", DateCreated = DateTime.UtcNow };
        var second = new Group { Name = "groups-job-second", DateCreated = DateTime.UtcNow };
        // Both groups are stored before the controller runs, so each one has an Id and an existing
        // name to clash with.
        db.AddRange(first, second);
        await db.SaveChangesAsync();
        var controller = Controller(scope);

        Assert.Equal(400, StatusOf(await controller.CreateUserGroup(new InputUserGroupRequest { Name = "groups-job-first" })));
        // Renaming the second group to the first group's name is refused just like creating it.
        Assert.Equal(400, StatusOf(await controller.UpdateUserGroup(second.Id, new InputUserGroupRequest { Name = "groups-job-first" })));
        Assert.Equal(1, await db.Groups.CountAsync(g => g.Name == "groups-job-first"));
        // The refused rename left the second group's name unchanged.
        Assert.Equal("groups-job-second", (await db.Groups.AsNoTracking().SingleAsync(g => g.Id == second.Id)).Name);

        // int.MaxValue serves as a group id that no group has.
        Assert.Equal(404, StatusOf(await controller.UpdateUserGroup(int.MaxValue, new InputUserGroupRequest { Name = "groups-job-none" })));
        Assert.Equal(404, StatusOf(await controller.DeleteUserGroup(int.MaxValue)));
    }

    /// <summary>
    /// JsonResult does not derive from ObjectResult, so each needs its own arm, and a null
    /// StatusCode counts as 200. Any other result gives null, which fails the Assert.Equal checks.
    /// </summary>
    private static int? StatusOf(IActionResult result) => result switch
    {
        JsonResult json => json.StatusCode ?? 200,
        ObjectResult obj => obj.StatusCode ?? 200,
        _ => null
    };

    private static UserGroupsApiController Controller(AsyncServiceScope scope) => JobControllers.Create<UserGroupsApiController>(scope);
}
