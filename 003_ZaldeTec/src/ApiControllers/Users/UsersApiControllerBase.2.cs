/*
 * Builds one page of the user list, limited by the caller's access. Callers allowed to read users
 * get a filtered query over all users; others see only the row whose Id equals UserWithCache.Id.
 * License data is added only for callers allowed to read licenses. GetUsersPage first counts and
 * pages the base query. It then runs separate queries for licenses, license groups, group
 * memberships, passkeys and pending passkey registration requests, and turns each into a lookup
 * keyed by user id. The page rows are merged with those lookups in memory, and GetUserGroupPairs
 * splits group names into connector-linked groups and groups without connectors.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZALDETEC.ExternalUserImport.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.User;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.ApiControllers.Users
{
    public partial class UsersApiControllerBase : ControllerBase
    {
        /// <summary>
        /// These dependencies are shared with derived controllers through protected fields; the
        /// class keeps no other state.
        /// </summary>
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly IAdminAccessRelationshipsService AccessService;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly UserManager<ZaldeTecUser> UserManager;

        public UsersApiControllerBase(
            ZaldeTecDatabaseContext db,
            IAdminAccessRelationshipsService accessService,
            IStringLocalizer<SharedResource> localizerShared,
            UserManager<ZaldeTecUser> userManager)
        {
            Db = db;
            AccessService = accessService;
            LocalizerShared = localizerShared;
            UserManager = userManager;
        }

        public async Task<IActionResult> GetUsersPage([FromBody] UserPageRequest request, CancellationToken cToken)
        {
            // Both permission checks run before any query, and their results decide every access
            // branch below.
            var canReadUsers = await AccessService.IsAllowedToReadUsersAsync(cToken);
            var canReadLicenses = await AccessService.IsAllowedToReadLicensesAsync(cToken);

            // Each `is { } x` pattern is true only when that filter value is non-null and binds it
            // for the predicate, so a null Filter leaves all conditions false. The filters are
            // ignored entirely for callers who may only see themselves.
            var queryBuilder =
                canReadUsers
                    ? Db.Users
                        .WhereIf(request.Filter?.BuiltIn is { } builtIn, q => q.WhereBuiltIn(builtIn))
                        .WhereIf(request.Filter?.IsActive is { } active, q => q.WhereIsActive(active))
                        .WhereIf(request.Filter?.FirstName is { } firstName, q => q.WhereFirstNameCaseInsensitive(firstName))
                        .WhereIf(request.Filter?.LastName is { } lastName, q => q.WhereLastNameCaseInsensitive(lastName))
                        .WhereIf(request.Filter?.Email is { } email, q => q.WhereEmailCaseInsensitive(email))
                        .WhereIf(request.Filter?.LastLoginAt?.From is { } from, q => q.WhereLastLoginAtFrom(from))
                        .WhereIf(request.Filter?.LastLoginAt?.To is { } to, q => q.WhereLastLoginAtTo(to))
                    : Db.Users.Where(x => x.Id == UserWithCache.Id);

            // The HasLicense filter applies only with license read access: true keeps users with
            // at least one license reference, and false keeps users with none.
            queryBuilder =
                canReadLicenses && request.Filter?.HasLicense is not null
                    ? queryBuilder
                        .Where(u => request.Filter.HasLicense == u.UserLicenseReferences.Any())
                    : queryBuilder;

            // Connector references stay as anonymous objects, and the avatar is reduced to an
            // existence flag so the image bytes are not selected.
            var queryUsers = queryBuilder
                .Select(u => new UserQueryModel
                {
                    Id = u.Id,
                    Connectors = u.UserConnectorReferences.Select(x => new
                        { x.UserId, Connector = new { x.Connector.Id, x.Connector.Name, x.Connector.Type } }),
                    UserName = u.UserName,
                    FirstName = u.FirstName,
                    Patronymic = u.Patronymic,
                    LastName = u.LastName,
                    Email = u.Email,
                    IsActive = u.IsActive,
                    CreatedAt = u.CreatedAt,
                    UpdatedAt = u.UpdatedAt,
                    LastLoginAt = u.LastLoginAt,
                    IsAvatarImageExists = u.AvatarImageBytes != null
                });

            // The total is counted before paging, so the response reports every match and not just
            // the page size.
            var usersCount = await queryUsers.CountAsync(cToken);

            // Ordering by Id gives Skip and Take a stable order across requests; for example,
            // Offset 20 with Length 10 returns the 21st to 30th users by Id.
            var sortedUsers = queryUsers.OrderBy(x => x.Id);

            var pagedUsers = sortedUsers.Skip(request.Page.Offset).Take(request.Page.Length);

            // The page is materialized here, and its ids limit the license and passkey-request
            // queries that follow.
            var users = await pagedUsers.ToListAsync(cToken);
            var userIds = users.Select(x => x.Id).ToList();

            // Without license access the query keeps the same anonymous shape but matches no rows,
            // so both branches share one type and every license lookup below is empty.
            var modelBuilder =
                canReadLicenses
                    ? Db.Users
                        .Where(x => userIds.Contains(x.Id))
                        .Select(x => new
                        {
                            x.Id,
                            Licenses = x.UserLicenseReferences.Select(x => x.UserId),
                            LicenseTypes = x.UserLicenseReferences.Select(x => x.UserLicense.LicenseType),
                        })
                    : Db.Users.Where(x => false).Select(x => new
                    {
                        x.Id,
                        Licenses = x.UserLicenseReferences.Select(x => x.UserId),
                        LicenseTypes = x.UserLicenseReferences.Select(x => x.UserLicense.LicenseType),
                    });

            var licenses = await modelBuilder.ToListAsync(cToken);
            // License types are converted to their description-or-name text before they are
            // grouped by user id.
            var licensesLookup = licenses.ToLookup(x => x.Id, x => (x.Licenses, LicenseTypes: x.LicenseTypes.Select(x => x.GetEnumDescriptionOrName())));

            // Only license groups with UsedLimitedQuantity above zero are used, each expanded to
            // one row per member user; this query is not limited to the page's users.
            var licenseGroups = await Db.UserLicenseGroups
                .Where(x => x.UsedLimitedQuantity > 0)
                .Include(x => x.UserGroup)
                .SelectMany(x => x.UserGroup.Users.Select(u => new { x.LicenseType, UserId = u.Id }))
                .ToListAsync(cToken);
            // Maps each user id to the license types granted through its groups, so a user in two
            // qualifying groups gets two entries.
            var licenseGroupsLookup = licenseGroups.ToLookup(x => x.UserId, x => x.LicenseType.GetEnumDescriptionOrName());

            // Without user read access only the caller's own memberships are used; the query runs
            // later inside GetUserGroupPairs.
            var relationships = canReadUsers
                ? Db.UserGroupRelationships
                : Db.UserGroupRelationships.Where(x => x.UserId == UserWithCache.Id);

            // Passkeys are grouped for every user, not only the page, and PasskeyLastUsage is the
            // latest CreatedAt in each user's group.
            var passkeys = await Db.UserPasskeys
                .GroupBy(k => k.UserId)
                 .Select(g =>
                        new
                        {
                            Id = g.Key,
                            CountPasskeys = g.Count(),
                            PasskeyLastUsage = g.Max(k => k.CreatedAt),
                        })
                .ToListAsync(cToken);
            var passkeysLookup = passkeys.ToLookup(x => x.Id, x => (x.CountPasskeys, x.PasskeyLastUsage));

            // Distinct compares the anonymous objects by value, removing duplicate connector
            // references before they are grouped into per-user lists.
            var connectors = users.SelectMany(
                    u => u.Connectors.Select(
                        x => new
                        {
                            x.UserId,
                            Connector = new
                            {
                                x.Connector.Id,
                                x.Connector.Name,
                                x.Connector.Type
                            }
                        }))
                .Distinct()
                .ToLookup(
                    x => x.UserId,
                    x => new PersonalUserConnector(x.Connector.Id, x.Connector.Name, x.Connector.Type))
                .ToDictionary(x => x.Key, x => x.ToList());

            // Collects the ids of page users that have at least one ActiveDirectory connector.
            var activeDirectoryConnectorsIds = connectors
                .Where(c => c.Value.Exists(x => x.Type == UserConnectorType.ActiveDirectory))
                .Select(c => c.Key)
                .ToList();

            // Both calls only cover users with an ActiveDirectory connector; the flag splits their
            // groups into those with connector references and those without.
            var externalGroupPairs = GetUserGroupPairs(relationships, activeDirectoryConnectorsIds, includeActiveDirectory: true);
            var customGroupPairs = GetUserGroupPairs(relationships, activeDirectoryConnectorsIds, includeActiveDirectory: false);

            // Only requests for users on the page that are not expired and still in progress are
            // loaded.
            var passRequests = await Db.PasskeyRegistrationRequests
                .Where(x => userIds.Contains(x.UserId) && !x.Expired && x.Status == Models.Enums.PasskeyRegistrationRequestStatus.InProgress)
                .Select(x => new 
                    {
                        Id = x.UserId,
                        Request = new {x.Id, x.Token}
                    })
                .ToListAsync(cToken);

            var passRequestsLookup = passRequests.ToLookup(x => x.Id, x => (x.Request.Id, x.Request.Token));

            // Indexing an ILookup with a missing key returns an empty sequence, so users with no
            // data get empty lists, and FirstOrDefault gives 0 or the default value. Connectors
            // uses ContainsKey because a Dictionary throws on a missing key.
            var results = users.Select(u => new
            {
                u.Id,
                u.UserName,
                u.FirstName,
                u.Patronymic,
                u.LastName,
                u.Email,
                u.IsActive,
                u.CreatedAt,
                u.UpdatedAt,
                u.LastLoginAt,
                u.IsAvatarImageExists,
                Connectors = connectors.ContainsKey(u.Id) ? connectors[u.Id] : new(),
                DistinctLicences = licensesLookup[u.Id].SelectMany(x => x.Licenses).Distinct(),
                LicenseTypes = licensesLookup[u.Id].SelectMany(x => x.LicenseTypes).ToList(),
                CreatedByLicensesGroups = licenseGroupsLookup[u.Id].ToList(),
                ActiveDirectoryGroupsNames = externalGroupPairs[u.Id].ToList(),
                CustomGroupsNames = customGroupPairs[u.Id].ToList(),
                PasskeyRegistrationRequestsIds = passRequestsLookup[u.Id].Select(x => x.Id).ToList(),
                PasskeyRegistrationRequestsTokens = passRequestsLookup[u.Id].Select(x => x.Token).ToList(),
                CountPasskeys = passkeysLookup[u.Id].Select(x => x.CountPasskeys).FirstOrDefault(),
                PasskeyLastUsage = passkeysLookup[u.Id].Select(x => x.PasskeyLastUsage).FirstOrDefault(),
            }).ToList();

            // PageResponseData receives the count taken before paging, not the number of items
            // returned.
            return Ok(new UsersListResponse
            {
                Items = results,
                Page = new PageResponseData(usersCount),
            });
        }

        /// <summary>
        /// The userIds argument must be materialized ids, because Contains inside the query is
        /// translated against the whole list.
        /// </summary>
        private ILookup<string, string> GetUserGroupPairs(IQueryable<UserGroupRelationship> relationships, IEnumerable<string> userIds,
            bool includeActiveDirectory)
        {
            // ToLookup runs the query immediately. The local flag chooses between groups with any
            // connector reference and groups with none, so one group never appears in both
            // results.
            var result =
                relationships
                    .Where(ugr =>
                        userIds.Contains(ugr.UserId)
                        && (includeActiveDirectory
                            ? ugr.UserGroup.ConnectorsReferences.Any()
                            : !ugr.UserGroup.ConnectorsReferences.Any()))
                    .Select(ugr => new { ugr.UserId, GroupName = ugr.UserGroup.Name })
                    .ToLookup(s => s.UserId, s => s.GroupName);

            return result;
        }
    }
}
