using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using QLicenseCore;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo
{
    /// <summary>
    /// Tracks the extraction of information about the specified user from the database scope (different from the user that is currently using the service)
    /// Caches created UserInfo object between HTTP requests
    /// </summary>
    public class CachedCustomScopeUserInfo : CachedScopeUserInfoBase, ICachedCurrentScopeUserInfo
    {
        #region [ Data ]
        /// <summary>
        /// Fixed at construction and may be null. Null is only rejected when GetInfoAsync is
        /// called.
        /// </summary>
        private readonly string _userId;

        /// <summary>
        /// Shared by all callers of this instance. A failed task stays stored and is returned
        /// again.
        /// </summary>
        private Task<UserInfo> _cachedUserTask;
        #endregion


        #region [ C-tor ]
        public CachedCustomScopeUserInfo(ZaldeTecDatabaseContext db, IFusionCacheProvider cacheProvider, IOptions<CurrentScopeUserInfoSettings> currentScopeUserInfoSettings, string userId, ITraceEventsLogger<TraceEventsLog> traceLogger) : base(db, cacheProvider, currentScopeUserInfoSettings.Value, traceLogger)
        {
            _userId = userId;
        }
        #endregion


        #region [ ICurrentScopeUserInfo ]
        public string UserIdOrNull => _userId;

        /// <summary>
        /// A custom scope is always a user ID, never a ticket.
        /// </summary>
        public bool IsSharedLinkUser => false;

        /// <summary>
        /// Return cached instance of the acquired UserInfo.
        /// Else if the userId was not provided during creation, then throws CreateUserInfoException();
        /// </summary>
        public Task<UserInfo> GetInfoAsync()
        {
            using var traceLog = TraceLogger.DeriveTraceEventsLogScope("CachedCustomScopeUserInfo.GetInfoAsync");

            // There is no IsCacheEnabled branch here. The lookup always goes through
            // CreateUserInfoByUserIdAsync.
            if (_cachedUserTask is null)
                _cachedUserTask = CreateUserInfoAsync();

            return _cachedUserTask;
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
        private Task<UserInfo> CreateUserInfoAsync()
        {
            // This throws synchronously from GetInfoAsync, before any task is stored, so every
            // call with a null id throws again.
            if (_userId is null)
                throw new CreateUserInfoException("It is anonymous endpoint. _userId is null");

            return CreateUserInfoByUserIdAsync(_userId);
        }
        #endregion
    }
}
