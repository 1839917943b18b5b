/*
 * Seeds a fresh database with two users, a custom group, and a group linked to an LDAP connector.
 * It then asks GetUsersPage for page 1, once filtered by group name and once unfiltered, and
 * compares Alice's row from both calls. The database is dropped before the test and again in
 * finally, so a failed run leaves nothing behind.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Xunit;
using ZaldeTec.ApiControllers.Users;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Tests.Database;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The users list page (UsersApiControllerBase.GetUsersPage) on the local PostgreSQL: a group filter
/// takes the path that computes every column in PostgreSQL, no such filter the split path that fills
/// groups, connectors and Active Directory groups after paging; both give a user the same row.
/// </summary>
public sealed class UsersPagePostgresTests
{
    [Fact]
    public async Task GroupFilter_RunsInPostgres_AndTheSplitPathFillsTheSameColumns()
    {
        using var db = ContextFactory.Create(database: "zaldetec_tests_users");
        // Drops anything left by an earlier run before the schema is created.
        db.Database.EnsureDeleted();
        try
        {
            db.Database.EnsureCreated();
            var sales = new Group { Name = "Sales" };
            var domainUsers = new Group { Name = "Domain users" };
            var connector = new UserConnector { Name = "corp", Type = UserConnectorType.Ldap, IsEnabled = true };
            db.AddRange(sales, domainUsers, connector);
            db.Users.AddRange(
                new ZaldeTecUser("alice") { Id = "a", DisplayName = "Alice", Email = "alice@corp", IsActive = true },
                new ZaldeTecUser("bob") { Id = "b", DisplayName = "Bob", IsActive = false });
            await db.SaveChangesAsync();
            // A group linked to a connector is an Active Directory group; the others are custom groups.
            db.GroupConnectorReferences.Add(new GroupConnectorReference { GroupId = domainUsers.Id, UserConnectorId = connector.Id });
            db.UserGroupRelationships.AddRange(
                new UserGroupRelationship { UserId = "a", GroupId = sales.Id },
                new UserGroupRelationship { UserId = "a", GroupId = domainUsers.Id });
            // Set through the Connector navigation, so EF fills the connector's key when it saves.
            db.UserConnectorReferences.Add(new UserConnectorReference { UserId = "a", Connector = connector });
            await db.SaveChangesAsync();

            var controller = CreateController(db);
            var filtered = await GetPageAsync(controller, new UserFilter { UserGroups = new StringFilter { Contains = "Sales" } });
            var all = await GetPageAsync(controller, new UserFilter());

            var alice = Assert.Single(filtered.Data);
            // The custom group must appear in UserGroups and the connector-linked group in
            // AdDirectory.
            Assert.Equal(("a", "Sales", "Domain users", true), (alice.Id, alice.UserGroups, alice.AdDirectory, alice.IsAd));
            Assert.Equal("corp", Assert.Single(alice.UserConnectors).Name);
            // Bob has no groups but is still counted, so the unfiltered page holds both users.
            Assert.Equal(2, all.TotalCount);
            // Equivalent compares the rows member by member, so the filtered and unfiltered paths
            // must fill every column the same way for Alice.
            Assert.Equivalent(alice, all.Data.Single(u => u.Id == "a"));
            // Inactive users are listed too, with IsActive false.
            Assert.False(all.Data.Single(u => u.Id == "b").IsActive);
        }
        finally
        {
            db.Database.EnsureDeleted();
        }
    }

    private static UsersApiControllerBase CreateController(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext db)
    {
        // The proxy answers WithTrace with itself and IsMethodAccessible with true; every other
        // method is answered with null.
        var (access, recorder) = RecordingProxy.Create<IAdminAccessRelationshipsService>();
        recorder.Answer = (method, _) => method.Name switch
        {
            nameof(IAdminAccessRelationshipsService.WithTrace) => access,
            nameof(IAdminAccessRelationshipsService.IsMethodAccessible) => Task.FromResult(true),
            _ => null
        };
        var (localizer, _) = RecordingProxy.Create<IStringLocalizer<SharedResource>>();
        var (traceLogger, _) = RecordingProxy.Create<ITraceEventsLogger<TraceEventsLog>>();

        return new UsersApiControllerBase(db, access, localizer, userManager: null!, traceLogger);
    }

    private static async Task<PagedList<User>> GetPageAsync(UsersApiControllerBase controller, UserFilter filter)
    {
        // Page 1 with size 10, which is enough to hold both seeded users.
        var result = Assert.IsType<JsonResult>(await controller.GetUsersPage(new UserPageRequest(1, 10, null, null, filter), default));
        return Assert.IsType<PagedList<User>>(result.Value);
    }
}
