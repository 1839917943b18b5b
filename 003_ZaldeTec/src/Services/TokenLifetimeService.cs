/*
 * Records each user's last activity time in a memory cache and, when a request arrives after the
 * inactivity window, marks that access token as blocked in the database. Both time settings are
 * read lazily from the settings service the first time either property is read, through a new
 * service scope; blocking uses another scope to get a database context. Each call to
 * BlockTokenIfUserNotActiveAsync either blocks the token and clears the user's timestamp, or
 * stores the current time. The other public methods set or clear the timestamp directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Interfaces;
using System.IdentityModel.Tokens.Jwt;

namespace ZaldeTec.Services;

public sealed class TokenLifetimeService : ITokenLifetimeService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IMemoryCache _memoryCache;
    private int _inactivityTime;
    private int _tokenLifeTime;
    private bool _initialized = false;
    /// <summary>
    /// Each cached timestamp counts as one unit toward the cache's size limit, if one is
    /// configured.
    /// </summary>
    private readonly MemoryCacheEntryOptions _entryOptions = new MemoryCacheEntryOptions().SetSize(1);

    /// <summary>
    /// Время, через которое пользователь заблокируется, когда не выполняет действий в системе. В минутах.
    /// </summary>
    public int InactivityTime
    {
        get
        {
            InitialzeSettings();

            return _inactivityTime;
        }
        set
        {
            // Writes the value atomically so a concurrent reader does not see a partial update.
            Interlocked.Exchange(ref _inactivityTime, value);
        }
    }

    /// <summary>
    /// Время жизни JWT токена. В минутах.
    /// </summary>
    public int TokenLifeTime
    {
        get
        {
            InitialzeSettings();

            return _tokenLifeTime;
        }
        set
        {
            Interlocked.Exchange(ref _tokenLifeTime, value);
        }
    }

    private void InitialzeSettings()
    {
        if (!_initialized)
        {
            using (var serviceScope = _serviceScopeFactory.CreateScope())
            {
                TokenLifetimeSettings tlFromConfig =
                    serviceScope.ServiceProvider.GetService<ISettingsService>().GetSettingsByGroup<TokenLifetimeSettings>();

                // Assigns through the setters, so the values are written atomically.
                InactivityTime = tlFromConfig.InactivityTime.GetValue<int>();
                TokenLifeTime = tlFromConfig.TokenLifeTime.GetValue<int>();
            }

            // Set only after both values are stored, so later reads skip the settings lookup.
            _initialized = true;
        }
    }

    public TokenLifetimeService(IServiceScopeFactory serviceScopeFactory, IMemoryCache memoryCache)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _memoryCache = memoryCache;
    }

    public async Task BlockTokenIfUserNotActiveAsync(string accessToken)
    {
        JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();

        // The token's signature is not validated here. Only its subject is read, and it serves as
        // the user identifier.
        string userId = handler.ReadJwtToken(accessToken).Subject;

        if (string.IsNullOrEmpty(userId))
        {
            return;
        }

        string cacheKey = GetCacheKey(userId);

        // Example: with InactivityTime 30 and a last action at 10:00, a call at 10:31 blocks the
        // token because 10:30 is earlier than 10:31, while a call at 10:20 only refreshes the
        // timestamp. A user with no cached entry also takes the refresh branch.
        if (_memoryCache.TryGetValue(cacheKey, out DateTime lastActionTime) &&
            lastActionTime.AddMinutes(InactivityTime) < DateTime.UtcNow)
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                var _db = scope.ServiceProvider.GetService<ZaldeTecDatabaseContext>();

                // Only a matching token that is still unblocked is updated. If none is found,
                // nothing is saved, but the timestamp is still dropped.
                var tokenDb = await _db.EvvivioUserTokens.FirstOrDefaultAsync(f => f.AccessToken == accessToken && !f.IsBlocked);

                if (tokenDb != null)
                {
                    tokenDb.IsBlocked = true;
                    await _db.SaveChangesAsync();
                }
            }

            // Removing the entry means the next call for this user starts a new timestamp instead
            // of blocking again.
            DropLastActionTimeInner(cacheKey);
        }
        else
        {
            SetLastActionTimeInner(cacheKey);
        }
    }

    public void DropLastActionTime(string userId)
    {
        DropLastActionTimeInner(GetCacheKey(userId));
    }

    public void SetLastActionTime(string userId)
    {
        SetLastActionTimeInner(GetCacheKey(userId));
    }

    private void DropLastActionTimeInner(string cacheKey)
    {
        _memoryCache.Remove(cacheKey);
    }

    private void SetLastActionTimeInner(string cacheKey)
    {
        _memoryCache.Set(cacheKey, DateTime.UtcNow, _entryOptions);
    }

    private string GetCacheKey(string userId)
    {
        return $"act-{userId}";
    }
}
