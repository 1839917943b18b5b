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

namespace ZaldeTec.ApiControllers.Users
{
    public partial class UsersApiControllerBase : ControllerBase
    {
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
            // Read access is checked against the Users, UserGroups and Licenses admin pages before
            // any query runs, so a denied caller causes no user query.
            var access = await AccessService
                .WithTrace("Check admin permissions")
                .IsMethodAccessible(
                    new List<AdminPageType> { AdminPageType.Users, AdminPageType.Groups, AdminPageType.Licenses },
                    AllowOperationType.Read);

            if (!access)
            {
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied(
                    new Exception(LocalizerShared["AccessDenied"])));
            }

            // A filter counts as applied whenever it is non-null, so an empty list still sends the
            // request down the full database filtering path.
            var anyUserFilterApplied = request.Filters.LicenseType != null ||
                                       request.Filters.UserGroups != null ||
                                       request.Filters.UserConnectors != null ||
                                       request.Filters.IsAd != null ||
                                       request.Filters.AdDirectory != null;

            // The scope is disposed on leaving the block, so only the paged query is traced under
            // it.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Querying users paged list"))
            {
                var pagedList = anyUserFilterApplied
                    ? await GetUsersPageWithFullPostgresFiltering(request, cToken)
                    : await GetUsersPageWithSplitFiltering(request, cToken);

                return ResponseHelper.CreateResponse(OperationResult.Success(pagedList));
            }
        }

        /// <summary>
        /// Maps user id to group names. With includeActiveDirectory true, only groups with at least
        /// one connector reference are kept; with false, only groups with none. ToLookup runs the
        /// query at once, and an empty userIds gives an empty lookup.
        /// </summary>
        private ILookup<string, string> GetUserGroupPairs(
            IQueryable<UserGroupRelationship> relationships,
            IEnumerable<string> userIds,
            bool includeActiveDirectory)
        {
            return relationships
                .Where(ugr => userIds.Contains(ugr.UserId) && 
                            (includeActiveDirectory
                                ? ugr.UserGroup.ConnectorsReferences.Any()
                                : !ugr.UserGroup.ConnectorsReferences.Any()))
                .Select(ugr => new { ugr.UserId, GroupName = ugr.UserGroup.Name })
                .ToLookup(s => s.UserId, s => s.GroupName);
        }

        private record ConnectorDto(int Id, string Name, UserConnectorType Type);
    }
}
