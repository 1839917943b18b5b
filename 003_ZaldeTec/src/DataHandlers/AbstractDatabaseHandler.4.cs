/*
 * Runs a database query and returns its result, optionally through a memory cache keyed by a hash
 * of the connection and query details. A request ID is attached to the query as a comment, but it
 * is stripped before the cache key is built so that it does not split cache entries.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using Microsoft.Extensions.Options;
using NLog;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Modules.Cache;
using ZaldeTec.Infrastructure.Modules.Databases;
using ZaldeTec.Infrastructure.Options;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces.DbSystems;
using ZaldeTec.Services.Interfaces.FileStorage;
using ZaldeTec.Services.Interfaces.UserAccesses;
using ZaldeTec.Services.Interfaces.Users;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Models;

namespace ZaldeTec.DataHandlers;

public abstract partial class AbstractDatabaseHandler : AbstractDataHandler, IDatabaseSource
{
    #region IDatabaseSource Members

    #region CalculateQueryResult
    public async Task<QueryResult> CalculateQueryResultAsync(
        string connectionString,
        QueryBuilder query,
        int? maxRows,
        bool kerberosFlow,
        string userName,
        CancellationToken cToken = default,
        bool noCache = false,
        bool etl = false)
    {
        cToken.ThrowIfCancellationRequested();
        var useCache = noCache == false;

        if (!string.IsNullOrEmpty(RequestId))
        {
            query.Comment = $" Request ID: {RequestId} ";
        }

        // Caching needs noCache false and either etl or the memory cache setting; for example, etl
        // true with the cache setting off still caches.
        var isCached = (etl || Settings.MemoryCache.Enabled) && useCache;
        var fromCacheState = FromCacheState.Raw;

        if (isCached)
        {
            // Uses a copy for the key so that clearing the comment leaves the request ID on the
            // query that actually runs.
            var en = query.Clone();
            en.Comment = string.Empty;

            var cacheKeyBase = $"{connectionString}_{en}";

            if (maxRows != null)
                cacheKeyBase += $"_{maxRows}";

            // In the Kerberos flow the current user ID goes into the key, so each user gets
            // separate entries.
            if (kerberosFlow)
                cacheKeyBase += await UsersService.GetCurrentUserIdAsync(cToken);

            // Hashing gives a fixed-length key and keeps the connection string out of the key
            // text.
            var cacheKey = CryptographyHelper.GetSHA256StringHash(cacheKeyBase);
            fromCacheState = FromCacheState.Cache;

            var cached = await MemoryCache.GetOrSetAsync<QueryResult>(cacheKey, async (_, _) =>
            {
                var q = await CalculateQueryResultAsync(
                    connectionString,
                    query,
                    maxRows,
                    kerberosFlow,
                    userName,
                    cToken);

                return q;
            }, token: cToken);

            // Reports Cache even when this call's factory just filled the entry.
            return new QueryResult(cached.QueryData, cached.ExecutedQueryString, fromCacheState);
        }

        var result = await CalculateQueryResultAsync(
            connectionString,
            query,
            maxRows,
            kerberosFlow,
            userName,
            cToken);

        // Here fromCacheState is still Raw.
        return new QueryResult(result.QueryData, result.ExecutedQueryString, fromCacheState);
    }

    #endregion
    #endregion
}
