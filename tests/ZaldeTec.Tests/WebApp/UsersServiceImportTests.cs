/*
 * Seeds four users linked to two connectors, one LDAP and one OpenID, then calls UsersService in
 * two steps: first for the user names linked to the LDAP connector, then for the users among a
 * list of names whose ids are missing from the imported id list. Only the active, LDAP-linked user
 * left out of the import may come back. The database is recreated for the test and dropped in
 * finally.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Tests.Database;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The LDAP import's deactivation choice (ImportUserService.DeactivateMissingUsersAsync): the users
/// linked to the import's connectors are the candidates, and of them only the active, LDAP-linked
/// ones that the import did not return are deactivated.
/// </summary>
public sealed class UsersServiceImportTests
{
    [Fact]
    public async Task LinkedUsersMissingFromTheImport_AreTheActiveLdapOnesOnly()
    {
        using var db = ContextFactory.Create(database: "zaldetec_tests_import_users");
        db.Database.EnsureDeleted();
        try
        {
            db.Database.EnsureCreated();
            var corp = new UserConnector { Name = "corp", Type = UserConnectorType.Ldap, IsEnabled = true };
            var openId = new UserConnector { Name = "sso", Type = UserConnectorType.OpenId, IsEnabled = true };
            db.AddRange(corp, openId);
            // Ann and Ben are active, Cid is inactive, and Dan is active; the first three are
            // linked to corp and Dan only to the OpenID connector.
            db.Users.AddRange(
                new ZaldeTecUser("ann") { Id = "a", DisplayName = "Ann", IsActive = true },
                new ZaldeTecUser("ben") { Id = "b", DisplayName = "Ben", IsActive = true },
                new ZaldeTecUser("cid") { Id = "c", DisplayName = "Cid", IsActive = false },
                new ZaldeTecUser("dan") { Id = "d", DisplayName = "Dan", IsActive = true });
            db.UserConnectorReferences.AddRange(
                new UserConnectorReference { UserId = "a", Connector = corp },
                new UserConnectorReference { UserId = "b", Connector = corp },
                new UserConnectorReference { UserId = "c", Connector = corp },
                new UserConnectorReference { UserId = "d", Connector = openId });
            await db.SaveChangesAsync();

            var service = CreateService(db);
            // Cid is among the candidates although inactive, so the first step filters only by
            // connector link.
            var candidates = await service.GetUserNamesLinkedToConnectorsAsync([corp.Id]);
            // The import returned ben only; dan is named too, but is linked to OpenID only.
            var missing = await service.GetUsersNotInSidListAsync([.. candidates, "DAN"], ["b"]);

            // The candidates are sorted so the assertion does not depend on the order the service
            // returns them in.
            Assert.Equal(["ann", "ben", "cid"], candidates.Order());
            // Ben was imported, Cid is inactive and Dan is not LDAP-linked, which leaves Ann,
            // whose id is "a".
            Assert.Equal("a", Assert.Single(missing).Id);
        }
        finally
        {
            db.Database.EnsureDeleted();
        }
    }

    private static UsersService CreateService(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext db)
    {
        // The cache provider's GetCache returns an IFusionCache proxy; its other methods answer
        // null.
        var (cacheProvider, _) = RecordingProxy.Create<IFusionCacheProvider>(
            (method, _) => method.Name == nameof(IFusionCacheProvider.GetCache) ? RecordingProxy.Create<IFusionCache>().Fake : null);

        // Every dependency other than the database context is a RecordingProxy object, and the
        // user manager is null.
        return new UsersService(db, userManager: null!, RecordingProxy.Create<ICachedCurrentScopeUserInfo>().Fake, cacheProvider,
            Options.Create(new CurrentScopeUserInfoSettings()), RecordingProxy.Create<IStringLocalizer<SharedResource>>().Fake,
            RecordingProxy.Create<IHttpContextAccessor>().Fake, RecordingProxy.Create<ILogger<UsersService>>().Fake,
            RecordingProxy.Create<IAuditService>().Fake, RecordingProxy.Create<ISettingsService>().Fake,
            RecordingProxy.Create<ITraceEventsLogger<TraceEventsLog>>().Fake);
    }
}
