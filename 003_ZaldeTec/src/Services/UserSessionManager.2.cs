/*
 * Keeps one UserSession per user id in the named "UserSession" FusionCache. An empty session is
 * created and stored the first time a user's session is asked for. Clearing removes the entry, so
 * the next request starts a fresh session.
 */
using Hangfire;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.Common_Code.Session;
using ZaldeTec.Common_Code;
using ZaldeTec.Common_Code.Authorization;
using ZaldeTec.Common_Code.Hierarchy;
using ZaldeTec.Common_Code.Process.SegmentTable;
using ZaldeTec.Common_Code.Process;
using ZaldeTec.Core.Utils;
using ZaldeTec.Models.Authorization.DemoAuthorization;
using ZaldeTec.Models.Authorization;
using ZaldeTec.Models.Project.Segment;
using ZaldeTec.Models.Project;
using ZaldeTec.Models.Serialization;
using ZaldeTec.Models.SystemConfigurations;
using ZaldeTec.Models.User.Settings;
using ZaldeTec.Models.User;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.Services.Interfaces;
using System.Security.Cryptography;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Models;

namespace ZaldeTec.Services
{
    public class UserSessionManager : IUserSessionManager
    {
        readonly IFusionCache _cache;

        public UserSessionManager(IFusionCacheProvider cacheProvider)
        {
            _cache = cacheProvider.GetCache("UserSession");
        }

        public async Task<UserSession> GetOrCreateSessionAsync(string userId, CancellationToken cToken = default)
        {
            // No factory is passed, so a cache miss yields null rather than building a value, and
            // the null check below creates the session.
            var session = await _cache.GetOrDefaultAsync<UserSession>(userId, null, null, cToken);

            if (session == null)
            {
                session = new UserSession();
                // A duration of TimeSpan.MaxValue keeps the entry from expiring by time, so only
                // ClearSessionAsync removes it.
                await _cache.SetAsync(userId, session, opts => opts.SetDuration(TimeSpan.MaxValue), cToken);
            }

            return session;
        }

        public async Task ClearSessionAsync(string userId, CancellationToken cToken = default)
        {
            // After removal, the next GetOrCreateSessionAsync call for this user id creates and
            // stores a new empty session.
            await _cache.RemoveAsync(userId, null, cToken);
        }
    }
}
