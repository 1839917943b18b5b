using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo
{
    /// <summary>
    /// Tracks the extraction of information about the current user from the database scope (different from the user that is currently using the service)
    /// based on the current request user ID or Share token.
    /// Caches created UserInfo object between HTTP requests
    /// </summary>
    public class CachedCurrentScopeUserInfo : CachedScopeUserInfoBase, ICachedCurrentScopeUserInfo
    {
        #region [ Data ]
        private readonly ITicketUserProvider _ticketUserProvider;
        private readonly ITicketUserAccessChecker _ticketUserAccessor;
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Created once per instance, so every caller shares one lookup. A task that fails is kept
        /// as well, so later calls return the same failed task and nothing is retried.
        /// </summary>
        private Task<UserInfo> _currentUserTask;
        #endregion


        #region [ C-tor ]
        public CachedCurrentScopeUserInfo(ZaldeTecDatabaseContext db,
                                          ITicketUserProvider ticketUserProvider,
                                          ITicketUserAccessChecker ticketUserAccessor,
                                          IHttpContextAccessor httpContextAccessor,
                                          IFusionCacheProvider cacheProvider,
                                          IOptions<CurrentScopeUserInfoSettings> currentScopeUserInfoSettings,
                                          ITraceEventsLogger<TraceEventsLog> traceLogger) : base(db, cacheProvider, currentScopeUserInfoSettings.Value, traceLogger)
        {
            _ticketUserProvider = ticketUserProvider;
            _ticketUserAccessor = ticketUserAccessor;
            _httpContextAccessor = httpContextAccessor;
        }
        #endregion


        #region [ ICurrentScopeUserInfo ]
        /// <summary>
        /// Retrieves the NameIdentifier from the claims, or returns null if not found
        /// </summary>
        public string UserIdOrNull => _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);

        /// <summary>
        /// A request with a NameIdentifier claim never counts as a shared-link user, even if it
        /// also carries a ticket.
        /// </summary>
        public bool IsSharedLinkUser => UserIdOrNull == null && _ticketUserProvider.TryGetUserTicket(out _);


        /// <summary>
        /// Return cached instance of the acquired UserInfo
        /// </summary>
        public Task<UserInfo> GetInfoAsync()
        {
            using var traceLog = TraceLogger.DeriveTraceEventsLogScope("CachedCurrentScopeUserInfo.GetInfoAsync");

            // The first call chooses between the cached and uncached path, and that choice holds
            // for the rest of this instance.
            if (_currentUserTask is null)
                _currentUserTask = IsCacheEnabled
                                       ? GetOrCreateUserInfoAsync()
                                       : CreateUserInfoAsync();

            return _currentUserTask;
        }

        /// <summary>
        /// Get UserInfo values for list of userIds and store them in the cache to speed-up next calls of GetInfoAsync(), 
        /// if the user is in the cache
        /// If the cache is off then does nothing
        /// </summary>
        public Task WarmUpUserInfosAsync(IEnumerable<string> userIds) => base.WarmUpUserInfosAsync(userIds);

        /// <summary>
        /// Removes the user from the cache 
        /// </summary>
        public Task InvalidateUserInfoByUserIdAsync(string userId) => base.InvalidateUserInfoByUserIdAsync(userId);

        /// <summary>
        /// Removes the ticket from the cache
        /// </summary>
        public Task InvalidateUserInfoByTicketAsync(string ticket) => base.InvalidateUserInfoByTicketAsync(ticket);
        #endregion


        #region [ Private Methods ]
        private async Task<UserInfo> GetOrCreateUserInfoAsync()
        {
            // This runs before the claim check because UserIdOrNull is null without an
            // HttpContext, which would end in the misleading anonymous-endpoint error.
            if (_httpContextAccessor.HttpContext is null)
                throw new CreateUserInfoException("HttpContext is null. Must be trying to get UserInfo in background process.");

            // A signed-in user ID takes precedence over a ticket, in the same order as
            // IsSharedLinkUser.
            if (UserIdOrNull is string userId)
                return await CreateUserInfoByUserIdAsync(userId);
            else if (_ticketUserProvider.TryGetUserTicket(out var ticket))
            {
                // The key is derived from the ticket, so InvalidateUserInfoByTicketAsync with the
                // same ticket removes this entry.
                string cacheKey = GetUserInfoByTicketCacheKey(ticket);

                UserInfo userInfo = await TryGetCachedUserInfoAsync(cacheKey);

                // On a hit, the shared-resource lookup for the ticket is skipped.
                if (userInfo is not null)
                    return userInfo;

                userInfo = await CreateTicketUserInfoAsync(ticket);
                // If building the info throws, this line is never reached and nothing is cached
                // for the ticket.
                await SetCachedUserInfoAsync(cacheKey, userInfo);

                return userInfo;
            }

            throw new CreateUserInfoException("It is anonymous endpoint. userId is null");
        }

        /// <summary>
        /// This method is not async, so its exceptions come straight out of GetInfoAsync and leave
        /// _currentUserTask null. The next call tries again.
        /// </summary>
        private Task<UserInfo> CreateUserInfoAsync()
        {
            if (_httpContextAccessor.HttpContext is null)
                throw new CreateUserInfoException("HttpContext is null. Must be trying to get UserInfo in background process.");

            if (UserIdOrNull is null)
            {
                if (_ticketUserProvider.TryGetUserTicket(out var ticket))
                    return CreateTicketUserInfoAsync(ticket);

                throw new CreateUserInfoException("It is anonymous endpoint. userId is null");
            }

            return CreateUserInfoByUserIdAsync(UserIdOrNull);
        }

        private async Task<UserInfo> CreateTicketUserInfoAsync(string ticket)
        {
            // Every ticket gets the same fixed UserId, so UserId does not tell ticket users apart.
            // There is no database user, no license and no admin right. Access comes only from
            // ReadAllowedSharedResources.
            var userInfo = new UserInfo()
            {
                UserId = "TicketUser",
                User = null,
                LicenseType = BILicenseTypes.None,
                HasActiveBaseLicense = false,
                LastModifiedUserLog = null,
                IsAdmin = false
            };

            userInfo.ReadAllowedSharedResources = await _ticketUserAccessor.GetAllowedSharedResourcesByTicketAsync(ticket);

            return userInfo;
        }
        #endregion
    }
}
