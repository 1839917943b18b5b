/*
 * Caches access rules and per-user filter trees in IMemoryCache, loading them from the database
 * context or from delegates supplied by callers when an entry is missing. Enabled default and
 * custom rule lists sit under two fixed keys, while per-user rule arrays and filter trees use keys
 * built from the user ID. Filter-tree keys are also recorded in a static concurrent dictionary
 * shared by all instances, so the clear methods can find them, and an eviction callback drops each
 * key from that dictionary again. Every entry expires after the configured number of seconds.
 * Clearing by type removes the matching global list, every user's rule entry and every tracked
 * filter tree, while clearing by users removes only those users' entries.
 */
using ZaldeTec.Database.Models.Enums;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Сервис кэширования правил доступа.
    /// </summary>
    public class SecurityRuleCacheService : Interfaces.ISecurityRuleCacheService
    {
        #region Private consts

        /// <summary>
        /// Ключ кэша дефолтных активных правил доступа.
        /// </summary>
        private const string ENABLED_DEFAULT_RULES_CACHE_KEY = "EnabledDefaultSecurityRules";

        /// <summary>
        /// Ключ кэша всех стандартных активных правил доступа.
        /// </summary>
        private const string ENABLED_CUSTOM_RULES_CACHE_KEY = "CustomSecurityRules";

        #endregion Private consts

        #region Private static members

        /// <summary>
        /// Кэш ключей дерева фильтров.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> FilterNodesKeysDict = new();

        /// <summary>
        /// Получить ключ кэширования для правил доступа конкретного пользователя.
        /// </summary>
        /// <param name="userId">ID Пользователя.</param>
        /// <returns>Ключ кэширования.</returns>
        private static string GetCustomSecurityRulesByUserCacheKey(string userId) =>$"CustomSecurityRulesByUser_{userId}";

        /// <summary>
        /// Получить ключ кэшируемого дерева фильтров для ограничения доступа к сущности,
        /// </summary>
        private static string GetFilterNodeKey(Database.Models.Enums.AllowOperationType operation, string type, string userId)
            => $"FilterNode_{operation}_{type}_{userId}";
        #endregion Private static members

        #region Private members

        private readonly ZaldeTecDatabaseContext _dbContext;

        private readonly IMemoryCache _memoryCache;

        private readonly MemoryCacheEntryOptions _cacheOptions;

        /// <summary>
        /// Holds a TimeSpan despite its name; both _cacheOptions and the per-call filter-tree
        /// options use it as the absolute lifetime of an entry.
        /// </summary>
        private readonly TimeSpan _absoluteExpirationCacheInSeconds;

        #endregion Private members

        public SecurityRuleCacheService(ZaldeTecDatabaseContext dbContext, IMemoryCache memoryCache, IOptions<RulesGetterSettings> rulesGetterSettings)
        {
            _dbContext = dbContext;
            _memoryCache = memoryCache;
            // A setting of 300 gives entries that expire five minutes after they are stored.
            _absoluteExpirationCacheInSeconds = TimeSpan.FromSeconds(rulesGetterSettings.Value.AbsoluteExpirationCacheInSeconds);
            // Shared by the rule-array entries; unlike filter-tree entries, these options carry no
            // eviction callback.
            _cacheOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(_absoluteExpirationCacheInSeconds);
        }

        /// <summary>
        /// Сбросить кэш правил определённого типа.
        /// </summary>
        /// <param name="type">Тип правил кэшированного списка.</param>
        /// <param name="cToken">Сигнальный токен.</param>
        public async Task ClearCacheByTypeAsync(SecurityRuleType type, CancellationToken cToken = default)
        {
            using var trace = Traces.ZaldeTec.StartActivity();

            switch (type)
            {
                case SecurityRuleType.Default:
                {
                    _memoryCache.Remove(ENABLED_DEFAULT_RULES_CACHE_KEY);
                    break;
                }

                case SecurityRuleType.Custom:
                {
                    _memoryCache.Remove(ENABLED_CUSTOM_RULES_CACHE_KEY);
                    break;
                }

                // Any other enum value throws before any entry is removed.
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            
            // Per-user rule keys are not tracked anywhere, so they are rebuilt from every user ID
            // in the Users table; this clears per-user rules whichever rule type was requested.
            var userIds = await _dbContext.Users.Select(p => p.Id).ToArrayAsync(cToken);

            foreach (var userId in userIds)
            {
                _memoryCache.Remove(GetCustomSecurityRulesByUserCacheKey(userId));
            }
            
            // Works on a snapshot of the keys, because eviction callbacks may remove items from
            // the dictionary while this loop runs.
            foreach (var key in FilterNodesKeysDict.Keys.ToArray())
            {
                _memoryCache.Remove(key);
            }
        }

        /// <summary>
        /// Сбросить кэш правил для определённых пользователей.
        /// </summary>
        /// <param name="userIds">ID Пользователей.</param>
        /// <exception cref="ArgumentNullException">Возникает, когда ID Пользователя не заполнен.</exception>
        public void ClearCacheByUsersIds(ReadOnlySpan<string> userIds)
        {
            using var trace = Traces.ZaldeTec.StartActivity();

            // Filter-tree keys are collected first and removed after every user ID has been
            // checked.
            var keys = new List<string>();

            foreach (var userId in userIds)
            {
                // An empty ID throws partway through, after the earlier users in the span have
                // already had their rule entries removed.
                if(string.IsNullOrEmpty(userId))
                    throw new ArgumentNullException(nameof(userId));
                
                _memoryCache.Remove(GetCustomSecurityRulesByUserCacheKey(userId));

                // Matches keys by their trailing user ID, as in "FilterNode_<operation>_<type>_42"
                // for user "42".
                var filterNodesKeys = FilterNodesKeysDict.Keys.Where(p => p.EndsWith(userId));
                keys.AddRange(filterNodesKeys);
            }

            foreach (var key in keys)
            {
                _memoryCache.Remove(key);
            }
        }

        /// <summary>
        /// Returns the filter tree for the current user, entity type T and operation, and caches
        /// the task that func returns for that operation under a key built by GetFilterNodeKey.
        /// User info must exist and carry a non-empty UserId, otherwise InvalidOperationException
        /// is thrown.
        /// </summary>
        public async Task<FilterNode<T>> GetFilterNodeAsync<T>(ICachedCurrentScopeUserInfo currentScopeUserInfo, Database.Models.Enums.AllowOperationType accessOperation, Func<Database.Models.Enums.AllowOperationType, Task<FilterNode<T>>> func)
        {
            if(currentScopeUserInfo == null)
                throw new ArgumentNullException(nameof(currentScopeUserInfo));

            if(func == null)
                throw new ArgumentNullException(nameof(func));

            var userInfo = await currentScopeUserInfo.GetInfoAsync();

            if(userInfo == null)
                throw new InvalidOperationException("User info cannot be null");

            if(string.IsNullOrEmpty(userInfo.UserId))
                throw new InvalidOperationException("UserId cannot be null or empty");

            // Only the short type name goes into the key, so user "42" asking for T = Document
            // gets "FilterNode_<operation>_Document_42".
            var key = GetFilterNodeKey(accessOperation, typeof(T).Name, userInfo.UserId);

            // The cache holds the Task rather than its result, so later callers await the same
            // task instead of calling func again.
            if (!_memoryCache.TryGetValue(key, out Task<FilterNode<T>>? rulesBuilderTask))
            {
                // Built per call so that the callback can untrack the key when the entry expires
                // or is removed.
                var cacheOptions = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(_absoluteExpirationCacheInSeconds)
                    .RegisterPostEvictionCallback((keyValue, _, _, _) => { FilterNodesKeysDict.TryRemove(keyValue.ToString()!, out _); });

                // Set stores the task that func returns and then returns it, and that task is
                // awaited here; the key is recorded for clearing only after the await completes.
                var resultNode = await _memoryCache.Set(key, func.Invoke(accessOperation), cacheOptions);
                FilterNodesKeysDict.TryAdd(key, true);

                return resultNode;
            }

            // A task that has already completed is awaited with no further work; one still running
            // is shared with the caller that started it.
            return await rulesBuilderTask!;
        }

        /// <summary>
        /// Получить список кэшированных активных стандартных правил доступа.
        /// </summary>
        /// <param name="cToken">Сигнальный токен.</param>
        /// <returns>Список стандартных правил.</returns>
        public async Task<SecurityRule[]> GetEnabledCustomCachedRulesAsync(CancellationToken cToken = default)
        {
            // On a miss the database is queried; two callers that miss at the same time both
            // query, and the later Set replaces the earlier array.
            if (!_memoryCache.TryGetValue(ENABLED_CUSTOM_RULES_CACHE_KEY, out SecurityRule[]? customRules))
            {
                // Only rules that are enabled and of type Custom are loaded.
                customRules = await _dbContext.SecurityRules
                    .Where(r => r.Enable && r.SecurityRuleType == SecurityRuleType.Custom)
                    .ToArrayAsync(cToken);

                _memoryCache.Set(ENABLED_CUSTOM_RULES_CACHE_KEY, customRules, _cacheOptions);
            }

            return customRules!;
        }

        /// <summary>
        /// Получить список кэшированных активных дефолтных стандартных правил доступа.
        /// </summary>
        /// <param name="cToken">Сигнальный токен.</param>
        /// <returns>Список стандартных правил.</returns>
        public async Task<SecurityRule[]> GetEnabledDefaultCachedRulesAsync(CancellationToken cToken = default)
        {
            if (_memoryCache.TryGetValue(ENABLED_DEFAULT_RULES_CACHE_KEY, out SecurityRule[]? defaultRules))
            {
                return defaultRules!;
            }

            // Same filter as the custom list, restricted to rules of type Default.
            var rules = await _dbContext.SecurityRules
                .Where(r => r.Enable && r.SecurityRuleType == SecurityRuleType.Default)
                .ToArrayAsync(cToken);

            // An empty result is cached as well, so the query is not repeated until the entry
            // expires.
            _memoryCache.Set(ENABLED_DEFAULT_RULES_CACHE_KEY, rules, _cacheOptions);

            return rules!;
        }

        /// <summary>
        /// Получить список кэшированных активных пользовательских правил доступа для конкретного пользователя,
        /// Кэширует веденное правило.
        /// </summary>
        /// <param name="userId">ID Пользователя.</param>
        /// <param name="func">Получение списка активных пользовательских правил из базы данных.</param>
        /// <returns>Список активных пользовательских правил.</returns>
        /// <exception cref="ArgumentNullException">Возникает, когда ID Пользователя не введен.</exception>
        public async Task<SecurityRule[]> GetEnabledCustomCachedRulesByUserAsync(string userId, Func<Task<SecurityRule[]>> func)
        {
            if(string.IsNullOrEmpty(userId))
                throw new ArgumentNullException(nameof(userId));

            if(func == null)
                throw new ArgumentNullException(nameof(func));

            // Uses the same key format that both clear methods rebuild to remove this entry.
            var userCacheKey = GetCustomSecurityRulesByUserCacheKey(userId);

            if(!_memoryCache.TryGetValue(userCacheKey, out SecurityRule[]? userRules))
            {
                // The delegate alone decides which rules belong to the user; its result is cached
                // as returned, even when it is empty.
                userRules = await func();

                // Cached with the shared options, so the entry expires after the configured
                // lifetime and is not tracked in the filter-tree dictionary.
                _memoryCache.Set(userCacheKey, userRules, _cacheOptions);
            }

            return userRules!;
        }
    }
}
