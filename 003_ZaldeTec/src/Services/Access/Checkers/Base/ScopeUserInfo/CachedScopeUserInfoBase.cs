using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Exceptions.Concrete;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo
{
    /// <summary>
    /// Builds the UserInfo of a user from the database and keeps it in the "UserInfo" cache between
    /// HTTP requests, under a key per user id or per shared-link ticket. With the cache switched off
    /// (CurrentScopeUserInfo:Enabled) every lookup reads the database and nothing is stored.
    /// </summary>
    public abstract class CachedScopeUserInfoBase
    {
        private const string CACHE_NAME = "UserInfo";

        private readonly ZaldeTecDatabaseContext _db;
        private readonly IFusionCache _cache;
        private readonly FusionCacheEntryOptions _entryOptions;

        protected CachedScopeUserInfoBase(ZaldeTecDatabaseContext db,
                                          IFusionCacheProvider cacheProvider,
                                          CurrentScopeUserInfoSettings settings,
                                          ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _db = db;
            _cache = cacheProvider.GetCache(CACHE_NAME);
            IsCacheEnabled = settings.Enabled;
            // Entries live for the absolute expiration; FusionCache has no sliding expiration.
            _entryOptions = new FusionCacheEntryOptions(TimeSpan.FromMinutes(settings.AbsoluteExpirationCacheInMinutes));
            TraceLogger = traceLogger;
        }

        protected ITraceEventsLogger<TraceEventsLog> TraceLogger { get; }

        protected bool IsCacheEnabled { get; }

        protected static string GetUserInfoByTicketCacheKey(string ticket) => $"UserInfo.Ticket.{ticket}";

        private static string GetUserInfoByUserIdCacheKey(string userId) => $"UserInfo.User.{userId}";

        /// <summary>
        /// The cached UserInfo under the key, or null when there is none.
        /// </summary>
        protected async Task<UserInfo> TryGetCachedUserInfoAsync(string cacheKey)
        {
            var cached = await _cache.TryGetAsync<UserInfo>(cacheKey);
            return cached.HasValue ? cached.Value : null;
        }

        protected async Task SetCachedUserInfoAsync(string cacheKey, UserInfo userInfo) =>
            await _cache.SetAsync(cacheKey, userInfo, _entryOptions);

        /// <summary>
        /// The UserInfo of a signed-in user: from the cache when it is on and holds the user, else
        /// from the database (and then stored when the cache is on).
        /// </summary>
        protected async Task<UserInfo> CreateUserInfoByUserIdAsync(string userId)
        {
            if (!IsCacheEnabled)
                return await LoadUserInfoAsync(userId);

            var cacheKey = GetUserInfoByUserIdCacheKey(userId);
            var userInfo = await TryGetCachedUserInfoAsync(cacheKey);
            if (userInfo is not null)
                return userInfo;

            userInfo = await LoadUserInfoAsync(userId);
            await SetCachedUserInfoAsync(cacheKey, userInfo);

            return userInfo;
        }

        /// <summary>
        /// Stores the UserInfo of each user the cache does not hold yet; does nothing with the cache
        /// off.
        /// </summary>
        protected async Task WarmUpUserInfosAsync(IEnumerable<string> userIds)
        {
            if (!IsCacheEnabled)
                return;

            foreach (var userId in userIds.Distinct())
            {
                var cacheKey = GetUserInfoByUserIdCacheKey(userId);
                if (await TryGetCachedUserInfoAsync(cacheKey) is null)
                    await SetCachedUserInfoAsync(cacheKey, await LoadUserInfoAsync(userId));
            }
        }

        protected async Task InvalidateUserInfoByUserIdAsync(string userId) =>
            await _cache.RemoveAsync(GetUserInfoByUserIdCacheKey(userId));

        protected async Task InvalidateUserInfoByTicketAsync(string ticket) =>
            await _cache.RemoveAsync(GetUserInfoByTicketCacheKey(ticket));

        /// <summary>
        /// Reads the user with its groups and the licences in force that reference the user. The
        /// admin is the account named "admin" (as UsersService.IsUserAdmin decides); the base licence
        /// is a Free licence in force (as UsersService.UserHasActiveBaseLicense decides).
        /// </summary>
        private async Task<UserInfo> LoadUserInfoAsync(string userId)
        {
            var user = await _db.Users
                .AsNoTracking()
                .Include(u => u.UserGroups)
                .FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new CreateUserInfoException($"User {userId} is not found");

            var licenseTypes = await _db.UserLicenseReferences
                .AsNoTracking()
                .Where(r => r.UserId == userId && r.UserLicense.LicenseStatus == LicenseStatus.Valid)
                .Select(r => r.UserLicense.LicenseType)
                .ToListAsync();

            return new UserInfo
            {
                UserId = user.Id,
                User = user,
                LicenseType = licenseTypes.Count > 0 ? licenseTypes[0] : BILicenseTypes.None,
                HasActiveBaseLicense = licenseTypes.Contains(BILicenseTypes.Free),
                IsAdmin = user.NormalizedUserName == "ADMIN",
                LastModifiedUserLog = null
            };
        }
    }
}
