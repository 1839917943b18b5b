/*
 * Keeps one UserSession per user and application in the cache named "UserSession", keyed by user
 * id and app id. GetOrCreateSessionAsync reads through GetSessionOrDefaultAsync and, on a miss,
 * stores a new session tagged with both its app and its user. Either ClearSessionAsync overload
 * can then remove every session of one user or one app by tag.
 */
using System.Globalization;

using ZaldeTec.Core.Caching;

using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services {

    public class UserSessionManager : Interfaces.IUserSessionManager {

        private readonly ICacheService _cache;



        public UserSessionManager(ICacheProvider cacheProvider) {

            _cache = cacheProvider.GetCache("UserSession");

        }



        public async Task<UserSession?> GetSessionOrDefaultAsync(

            string userId, int appId,

            CancellationToken cToken = default) {

            ArgumentNullException.ThrowIfNull(userId);

            // "TicketUser" returns null without reading the cache.
            if (userId == "TicketUser") { return null; }

            var cached = await _cache.TryGetAsync<UserSession>(GetSessionKey(userId, appId), cToken);

            return cached.HasValue ? cached.Value : null;

        }



        public async Task<UserSession> GetOrCreateSessionAsync(

            string userId, int appId,

            CancellationToken cToken = default) {

            ArgumentNullException.ThrowIfNull(userId);

            // "TicketUser" gets a fresh session on every call, and it is never stored in the
            // cache.
            if (userId == "TicketUser") { return new(); }

            var session = await GetSessionOrDefaultAsync(userId, appId, cToken);

            if (session != null) { return session; }

            session = new();

            // Both tags are written so that the user-wide and the app-wide clear each find this
            // entry.
            await _cache.SetAsync(GetSessionKey(userId, appId), session,

                duration: TimeSpan.MaxValue,

                tags: new[] {

                    GetAppIdTag(appId),

                    GetUserIdTag(userId)

                },

                cToken);

            return session;

        }



        public Task ClearSessionAsync(string userId, CancellationToken cToken = default) {

            ArgumentNullException.ThrowIfNull(userId);

            return _cache.RemoveByTagAsync(new[] { GetUserIdTag(userId) }, cToken);

        }



        public Task ClearSessionAsync(int applicationId, CancellationToken cToken = default) {

            return _cache.RemoveByTagAsync(new[] { GetAppIdTag(applicationId) }, cToken);

        }



        /// <summary>
        /// For user "u1" and app 7 the key is "u1:7"; the invariant culture keeps the digits of the
        /// app id the same under any current culture.
        /// </summary>
        private static string GetSessionKey(string userId, int appId) => $"{userId}:{appId.ToString(CultureInfo.InvariantCulture)}";



        private static string GetAppIdTag(int appId) => $"AppId:{appId.ToString(CultureInfo.InvariantCulture)}";



        private static string GetUserIdTag(string userId) => $"UserId:{userId}";

    }



}
