/*
 * Serves admins a paged, searchable and filterable list of users. GetUsersPage checks read access
 * and then picks one of two query paths. When a filter or sort touches groups, licenses,
 * connectors or Active Directory data, the users are joined with a raw PostgreSQL query that
 * builds those names as strings, so they can be filtered and sorted before paging. Otherwise only
 * the users' own columns are paged. Both paths then run FillRelationsAsync, which loads the page's
 * relations with separate queries and writes them into the same UserQueryModel objects before
 * ToUser maps each one.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Interfaces;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Users;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core.Extensions;
using QLicenseCore;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Paginator;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.ApiControllers.Users
{
    public partial class UsersApiControllerBase : ControllerBase
    {
        /// <summary>
        /// These fields are set only in the constructor. Db is the context that every user, audit
        /// log and relation query below runs against.
        /// </summary>
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly IAdminAccessRelationshipsService AccessService;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly UserManager<ZaldeTecUser> UserManager;
        protected readonly ITraceEventsLogger<TraceEventsLog> TraceEventsLogger;

        public UsersApiControllerBase(
            ZaldeTecDatabaseContext db, 
            IAdminAccessRelationshipsService accessService, 
            IStringLocalizer<SharedResource> localizerShared, 
            UserManager<ZaldeTecUser> userManager, 
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            Db = db;
            AccessService = accessService;
            LocalizerShared = localizerShared;
            UserManager = userManager;
            TraceEventsLogger = traceEventsLogger;
        }

        public async Task<IActionResult> GetUsersPage([FromBody] UserPageRequest request, CancellationToken cToken)
        {
            // Read access is checked against the Users, Groups and Licenses admin pages before any
            // user data is queried.
            var access = await AccessService
                .WithTrace("Check admin permissions")
                .IsMethodAccessible(
                    new List<AdminPageType> { AdminPageType.Users, AdminPageType.Groups, AdminPageType.Licenses },
                    AllowOperationType.Read);

            // When access is denied, an access-denied result is returned carrying the localized
            // "AccessDenied" text, and no query runs.
            if (!access)
            {
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied(
                    new Exception(LocalizerShared["AccessDenied"])));
            }

            // These five filters refer to values built from groups, licenses, connectors and
            // logins rather than user columns. If any is non-null, the full PostgreSQL path is
            // forced. With all five null, the split path runs, and it may still switch paths when
            // a sort needs those columns.
            var anyUserFilterApplied = request.Filters.LicenseType != null ||
                                       request.Filters.UserGroups != null ||
                                       request.Filters.UserConnectors != null ||
                                       request.Filters.IsAd != null ||
                                       request.Filters.AdDirectory != null;

            // The trace scope is disposed only after the chosen query has finished and the
            // response is built.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Querying users paged list"))
            {
                var pagedList = anyUserFilterApplied
                    ? await GetUsersPageWithFullPostgresFiltering(request, cToken)
                    : await GetUsersPageWithSplitFiltering(request, cToken);

                return ResponseHelper.CreateResponse(OperationResult.Success(pagedList));
            }
        }

        /// <summary>
        /// Filters, searches, sorts and pages the users in PostgreSQL with the group, license,
        /// connector and Active Directory group names joined in (see <see cref="QueryUserRelations"/>),
        /// so filters on those columns apply before paging; then fills the page's relations.
        /// </summary>
        private async Task<PagedList<User>> GetUsersPageWithFullPostgresFiltering(UserPageRequest request, CancellationToken cToken)
        {
            // QueryUserRelations yields one row for each AspNetUsers row, with null columns when a
            // user has no relations. Because of that, this inner join does not drop users who have
            // no groups, licenses or connectors.
            var users =
                from u in QueryUsers()
                join r in QueryUserRelations() on u.Id equals r.UserId
                select new UserQueryModel
                {
                    Id = u.Id,
                    UserName = u.UserName,
                    DisplayName = u.DisplayName,
                    Email = u.Email,
                    IsActive = u.IsActive,
                    DateCreated = u.DateCreated,
                    DateModified = u.DateModified,
                    ModifiedBy = u.ModifiedBy,
                    IsPasswordless = u.IsPasswordless,
                    LastLoginDate = u.LastLoginDate,
                    IsAd = r.UserConnectors != null,
                    AdDirectory = r.AdDirectory,
                    UserGroups = r.UserGroups,
                    LicenseType = r.LicenseType,
                    UserConnectors = r.UserConnectors,
                };

            // Search and filters run before ordering and paging, so the page and its totals
            // reflect the filtered set. A UserName order is set before the request's own ordering
            // is applied.
            var page = await users
                .ApplySearchFilter(request, true)
                .ApplyFilter(request)
                .OrderBy(x => x.UserName, ZaldeTec.Core.Enums.OrderMode.Default)
                .ApplyOrdering(request)
                .ToPagedListAsync(request, cToken);

            // The join has already set the name strings, but FillRelationsAsync also sets AdId,
            // the name lists and the connector entities that ToUser reads. It must therefore run
            // before Map.
            await FillRelationsAsync(page.Data, cToken);

            return page.Map(data => data.Select(ToUser));
        }

        /// <summary>
        /// Filters, searches, sorts and pages on the users' own columns in PostgreSQL, then fills the
        /// groups, licenses, connectors and Active Directory data of that page only. A sort on one of
        /// those columns needs them before paging, so it takes the full filtering path.
        /// </summary>
        private async Task<PagedList<User>> GetUsersPageWithSplitFiltering(UserPageRequest request, CancellationToken cToken)
        {
            // Sort may be null, and the == true turns a null from ?. into false. For example, a
            // sort whose LicenseType is anything but None goes to the full path, because on this
            // path LicenseType is still null when ordering happens.
            if (request.Sort?.Any(o => o.IsAd != SortDirection.None || o.AdDirectory != SortDirection.None ||
                                       o.LicenseType != SortDirection.None || o.UserGroups != SortDirection.None ||
                                       o.UserConnectors != SortDirection.None) == true)
            {
                return await GetUsersPageWithFullPostgresFiltering(request, cToken);
            }

            // On these rows the relation columns stay null until FillRelationsAsync, so only
            // filters and sorts on user columns mean anything here.
            var page = await QueryUsers()
                .ApplySearchFilter(request, true)
                .ApplyFilter(request)
                .OrderBy(x => x.UserName, ZaldeTec.Core.Enums.OrderMode.Default)
                .ApplyOrdering(request)
                .ToPagedListAsync(request, cToken);

            // Relations are loaded only for the users of the current page, so each relation query
            // covers at most one page of ids.
            await FillRelationsAsync(page.Data, cToken);

            return page.Map(data => data.Select(ToUser));
        }

        /// <summary>
        /// The users' own columns as <see cref="UserQueryModel"/> rows. DateModified and ModifiedBy
        /// come from the user's latest users audit log.
        /// </summary>
        private IQueryable<UserQueryModel> QueryUsers() =>
            Db.Users.Select(u => new UserQueryModel
            {
                Id = u.Id,
                UserName = u.UserName,
                DisplayName = u.DisplayName,
                Email = u.Email,
                IsActive = u.IsActive,
                DateCreated = u.DateCreated,
                DateModified = Db.UsersAuditLogs.Where(l => l.EntityId == u.Id).OrderByDescending(l => l.Id).Select(l => (DateTime?)l.DateModified).FirstOrDefault(),
                ModifiedBy = Db.UsersAuditLogs.Where(l => l.EntityId == u.Id).OrderByDescending(l => l.Id).Select(l => l.ModifiedBy).FirstOrDefault(),
                IsPasswordless = u.PasswordHash == null,
                LastLoginDate = u.LastLoginDate,
            });

        /// <summary>
        /// Per user, the names joined with ", " (in name order) that the list filters and sorts on:
        /// custom groups, Active Directory groups (groups linked to a connector), connectors and
        /// license types (their descriptions). EF cannot filter on string.Join, so PostgreSQL's
        /// string_agg computes them; null when the user has none.
        /// </summary>
        private IQueryable<UserRelationsRow> QueryUserRelations()
        {
            // This builds a name for every integer from 0 up to the largest BILicenseTypes value.
            // An integer that is not a defined member gets its digits, so the array has no gaps.
            // For example, if the largest value were 3, the array would hold 4 entries.
            var licenseTypeNames = Enumerable.Range(0, Enum.GetValues<BILicenseTypes>().Max(v => (int)v) + 1)
                .Select(v => Enum.IsDefined((BILicenseTypes)v) ? ((BILicenseTypes)v).GetEnumDescriptionOrName() : v.ToString())
                .ToArray();

            // EF turns the interpolated array into a query parameter. PostgreSQL arrays are
            // 1-based, so LicenseType 0 reads element 1, which is licenseTypeNames[0]. Groups with
            // a connector reference count as Active Directory groups and the others as custom
            // groups, so each group falls in exactly one of the two columns.
            return Db.Database.SqlQuery<UserRelationsRow>($"""
                SELECT u."Id" AS "UserId",
                    (SELECT string_agg(g."Name", ', ' ORDER BY g."Name")
                       FROM "UserGroupRelationships" r JOIN "Groups" g ON g."Id" = r."GroupId"
                      WHERE r."UserId" = u."Id"
                        AND NOT EXISTS (SELECT 1 FROM "GroupConnectorReferences" c WHERE c."GroupId" = g."Id")) AS "UserGroups",
                    (SELECT string_agg(g."Name", ', ' ORDER BY g."Name")
                       FROM "UserGroupRelationships" r JOIN "Groups" g ON g."Id" = r."GroupId"
                      WHERE r."UserId" = u."Id"
                        AND EXISTS (SELECT 1 FROM "GroupConnectorReferences" c WHERE c."GroupId" = g."Id")) AS "AdDirectory",
                    (SELECT string_agg(DISTINCT uc."Name", ', ')
                       FROM "UserConnectorReferences" cr JOIN "UserConnectors" uc ON uc."Id" = cr."ConnectorId"
                      WHERE cr."UserId" = u."Id") AS "UserConnectors",
                    (SELECT string_agg(({licenseTypeNames})[ul."LicenseType" + 1], ', ' ORDER BY ul."LicenseType")
                       FROM "UserLicenseReferences" lr JOIN "UserLicenses" ul ON ul."Id" = lr."UserLicenseId"
                      WHERE lr."UserId" = u."Id") AS "LicenseType"
                  FROM "AspNetUsers" u
                """);
        }

        /// <summary>
        /// Fills the groups, licenses, connectors and Active Directory data of one page of users,
        /// with the same values and order as <see cref="QueryUserRelations"/>.
        /// </summary>
        private async Task FillRelationsAsync(List<UserQueryModel> users, CancellationToken cToken)
        {
            // These ids restrict every relation query below to the users of this page.
            var userIds = users.Select(u => u.Id).ToList();

            // One query loads every connector reference of the page. The lookup gives an empty
            // sequence for a user with none, so no null checks are needed below.
            var connectors = (await Db.UserConnectorReferences
                    .Where(r => userIds.Contains(r.UserId))
                    .Select(r => new { r.UserId, Connector = new ConnectorDto(r.Connector.Id, r.Connector.Name, r.Connector.Type) })
                    .ToListAsync(cToken))
                .ToLookup(x => x.UserId, x => x.Connector);

            // Duplicate license references are kept, so a license type can appear twice in the
            // joined text, just as string_agg without DISTINCT does.
            var licenses = (await Db.UserLicenseReferences
                    .Where(r => userIds.Contains(r.UserId))
                    .Select(r => new { r.UserId, r.UserLicense.LicenseType })
                    .ToListAsync(cToken))
                .ToLookup(x => x.UserId, x => x.LicenseType);

            // Only logins stored under the Active Directory provider name are read, and their
            // provider keys become AdId.
            var adIds = (await Db.UserLogins
                    .Where(l => userIds.Contains(l.UserId) && l.LoginProvider == ACTIVE_DIRECTORY_LOGIN_PROVIDER)
                    .Select(l => new { l.UserId, l.ProviderKey })
                    .ToListAsync(cToken))
                .ToLookup(x => x.UserId, x => x.ProviderKey);

            // The two calls use opposite conditions, so every group of a user lands in exactly one
            // of the two lookups.
            var adGroups = GetUserGroupPairs(Db.UserGroupRelationships, userIds, includeActiveDirectory: true);
            var customGroups = GetUserGroupPairs(Db.UserGroupRelationships, userIds, includeActiveDirectory: false);

            foreach (var user in users)
            {
                // ConnectorDto is a record, so Distinct drops repeated references to the same
                // connector by value. Ordinal ordering keeps the result stable whatever the
                // culture.
                var userConnectors = connectors[user.Id].Distinct().OrderBy(c => c.Name, StringComparer.Ordinal).ToArray();
                user.IsAd = userConnectors.Length > 0;
                // AdId is the first provider key returned, or null for a user without an Active
                // Directory login.
                user.AdId = adIds[user.Id].FirstOrDefault();
                // The names are sorted ordinally before joining. For example, groups "B" and "A"
                // become "A, B", and no groups give null.
                user.AdDirectoryNames = [.. adGroups[user.Id].Order(StringComparer.Ordinal)];
                user.AdDirectory = JoinNames(user.AdDirectoryNames);
                user.UserGroupsNames = [.. customGroups[user.Id].Order(StringComparer.Ordinal)];
                user.UserGroups = JoinNames(user.UserGroupsNames);
                // Order() sorts by the enum's numeric value, matching ORDER BY ul."LicenseType" in
                // the SQL, and the descriptions are then joined.
                user.LicenseType = JoinNames(licenses[user.Id].Order().Select(l => l.GetEnumDescriptionOrName()));
                user.UserConnectorsEntities = [.. userConnectors.Select(c => new UserConnector { Id = c.Id, Name = c.Name, Type = c.Type })];
                // Two connectors with different ids but the same name show that name once, as
                // string_agg(DISTINCT ...) does.
                user.UserConnectors = JoinNames(userConnectors.Select(c => c.Name).Distinct());
            }
        }

        /// <summary>
        /// The names joined with ", ", or null when there are none (as string_agg gives).
        /// </summary>
        private static string? JoinNames(IEnumerable<string> names) =>
            names.Any() ? string.Join(", ", names) : null;

        /// <summary>
        /// A row of <see cref="QueryUserRelations"/>.
        /// </summary>
        private sealed class UserRelationsRow
        {
            /// <summary>
            /// SqlQuery maps columns to these properties by name, so the SQL aliases must match
            /// them exactly.
            /// </summary>
            public string UserId { get; set; } = null!;
            public string? UserGroups { get; set; }
            public string? AdDirectory { get; set; }
            public string? UserConnectors { get; set; }
            public string? LicenseType { get; set; }
        }

        /// <summary>
        /// Inactive is always the inverse of IsActive. The ?. leaves UserConnectors null if the
        /// entity list was never filled.
        /// </summary>
        private static User ToUser(UserQueryModel user) => new()
        {
            Id = user.Id,
            UserName = user.UserName,
            DisplayName = user.DisplayName,
            Email = user.Email,
            IsActive = user.IsActive,
            Inactive = !user.IsActive,
            IsAd = user.IsAd,
            AdDirectory = user.AdDirectory,
            AdId = user.AdId,
            DateCreated = user.DateCreated,
            DateModified = user.DateModified,
            ModifiedBy = user.ModifiedBy,
            LicenseType = user.LicenseType,
            UserGroups = user.UserGroups,
            UserConnectors = user.UserConnectorsEntities?.Select(c => new ZaldeTec.ViewModels.Paginator.PersonalUserConnector(c.Id, c.Name)).ToList(),
            IsPasswordless = user.IsPasswordless,
            LastLoginDate = user.LastLoginDate,
        };

        /// <summary>
        /// The login provider name under which Active Directory logins are stored.
        /// </summary>
        private const string ACTIVE_DIRECTORY_LOGIN_PROVIDER = "Active Directory";

        /// <summary>
        /// Returns each user's group names, keeping only groups that have a connector reference
        /// when includeActiveDirectory is true and only groups without one when it is false.
        /// </summary>
        private ILookup<string, string> GetUserGroupPairs(
            IQueryable<UserGroupRelationship> relationships,
            IEnumerable<string> userIds,
            bool includeActiveDirectory)
        {
            // The query runs when ToLookup enumerates it, and userIds.Contains becomes an id-list
            // filter in SQL.
            return relationships
                .Where(ugr => userIds.Contains(ugr.UserId) && 
                            (includeActiveDirectory
                                ? ugr.UserGroup.ConnectorsReferences.Any()
                                : !ugr.UserGroup.ConnectorsReferences.Any()))
                .Select(ugr => new { ugr.UserId, GroupName = ugr.UserGroup.Name })
                .ToLookup(s => s.UserId, s => s.GroupName);
        }

        /// <summary>
        /// Value equality on this record is what lets FillRelationsAsync remove duplicate
        /// connectors with Distinct.
        /// </summary>
        private record ConnectorDto(int Id, string Name, UserConnectorType Type);
    }
}
