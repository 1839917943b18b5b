/*
 * Extends the base handler for SQL-style sources: it resolves connection strings from stored
 * parameters, decrypting them when they do not look like plain text, maps provider exceptions to
 * business exceptions, and runs queries through an optional memory cache. GetQueryResultAsync
 * decides whether caching applies, tags the query with the request ID, then either calls the
 * subclass's CalculateQueryResultAsync directly or goes through GetQueryResultWithCacheAsync. On
 * the cached path, a SHA-256 key built from the connection string, the query, maxRows and possibly
 * the user ID selects the entry. Subclasses supply connection creation, the connection string
 * builder, exception classification and the actual execution.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.DataConnectionHandlersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using System.Collections.Concurrent;
using System.Data.Common;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.DataConnectionHandlers;

public abstract class AbstractDatabaseConnectionHandler : AbstractDataConnectionHandler, IDatabaseConnectionHandler
{
    protected abstract SqlExpressionBuilder ExpressionBuilder { get; }

    public abstract string ServerParamName { get; }

    public abstract DbConnection CreateConnection(string? connectionString = null);

    protected abstract DbConnectionStringBuilder CreateConnectionStringBuilder(string? connectionString = null);

    public abstract Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows, bool kerberosFlow = false, string? userName = null, CancellationToken cToken = default);

    protected abstract Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow = false, string? userName = null, CancellationToken cToken = default);

    protected AbstractDatabaseConnectionHandler(DataConnectionHandlerConfig values) : base(values)
    {
    }

    /// <summary>
    /// Only Timeout is written; when it has no value the string is returned as rebuilt by the
    /// subclass's builder.
    /// </summary>
    public virtual string GetUpdatedConnectionString(string connectionString, ConnectionStringParametersDTO parameters)
    {
        var connectionStringBuilder = CreateConnectionStringBuilder(connectionString);

        if (parameters.Timeout.HasValue)
        {
            connectionStringBuilder["Timeout"] = parameters.Timeout.ToString() ?? string.Empty;
        }

        return connectionStringBuilder.ConnectionString;
    }


    /// <summary>
    /// Classifies nothing by default, so both GetBusinessException overloads return the original
    /// exception unless a subclass overrides this.
    /// </summary>
    protected virtual ExceptionType GetExceptionType(Exception ex)
    {
        return ExceptionType.None;
    }

    protected Exception GetBusinessException(Exception ex)
    {
        var exceptionType = GetExceptionType(ex);

        // Column type conflicts are wrapped in IncompatibleColumnTypesException, keeping the
        // original as inner exception.
        if (exceptionType is ExceptionType.NoCommonType or ExceptionType.TypeMismatch)
        {
            return new IncompatibleColumnTypesException(ex.Message, ex);
        }

        return ex;
    }


    /// <summary>
    /// Missing database, table or schema means the data set has not been loaded only for warehouse
    /// queries; otherwise these cases fall through to the one-argument overload.
    /// </summary>
    public Exception GetBusinessException(Exception ex, bool isDwh)
    {
        var exceptionType = GetExceptionType(ex);

        if (exceptionType is ExceptionType.UnknownDatabase or ExceptionType.UnknownTable or ExceptionType.UnknownSchema)
        {
            if (isDwh)
            {
                return new DataSetIsNotLoadedException(Localizer["DataSetIsNotLoadedIntoDataWarehouse"], ex);
            }
        }

        return GetBusinessException(ex);
    }

    public string GetConnectionStringFromParameters(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        // SingleOrDefault throws if more than one parameter is named ConnectionString.
        DataSourceParameter? dataSourceConnectionStringParam = dataSourceParameters.SingleOrDefault(p => p.Name == "ConnectionString");

        if (dataSourceConnectionStringParam is null)
        {
            throw new ArgumentException("The connection string parameter is missing.");
        }

        string connectionString = dataSourceConnectionStringParam.Value;

        if (IsConnectionStringEncrypted(connectionString))
        {
            try
            {
                return CredentialsService.DecryptCredential(connectionString);
            }
            catch (Exception ex)
            {
                // Failure is logged with the data source ID, then rethrown as
                // ConnectionStringDecryptionException with a localized message.
                Logger.LogError(ex, "Cannot decrypt connection string for data source with ID {dataSourceId}.", dataSourceConnectionStringParam.DataSourceId);
                throw new ConnectionStringDecryptionException(ex, Localizer["CannotDecryptConnectionString"]);
            }
        }

        return connectionString;
    }

    private bool IsConnectionStringEncrypted(string connectionString)
    {
        // Case-sensitive substring test: with required names {"Host","Database"},
        // "Host=a;Database=b" is plain, while any string lacking "Host" counts as encrypted. With
        // no required names, All is true and nothing is treated as encrypted.
        return !GetRequiredParameters().All(connectionString.Contains);
    }

    /// <summary>
    /// Strips one enclosing pair of single quotes and collapses doubled quotes, e.g. "'it''s'"
    /// becomes "it's"; null, empty and whitespace input is returned unchanged.
    /// </summary>
    protected string? RemoveOddApostrophesFromFieldParameter(string? fieldParameter)
    {
        if (string.IsNullOrWhiteSpace(fieldParameter))
        {
            return fieldParameter;
        }

        if (fieldParameter.Length >= 2 && fieldParameter.StartsWith('\'') && fieldParameter.EndsWith('\''))
        {
            fieldParameter = fieldParameter.Substring(1, fieldParameter.Length - 2);
        }

        return fieldParameter.Replace("''", "'");
    }

    public async Task<QueryResult> GetQueryResultAsync(
        string connectionString, QueryBuilder query, int? maxRows, bool etl, bool kerberosFlow = false, bool noCache = false, string? userName = null, CancellationToken cToken = default)
    {
        cToken.ThrowIfCancellationRequested();

        // The cache is skipped for ETL runs, when disabled in settings, or when the caller passes
        // noCache.
        bool cacheEnabled = !etl && Settings.MemoryCache.Enabled && !noCache;

        if (!string.IsNullOrEmpty(RequestId))
        {
            // This sets the comment on the caller's QueryBuilder itself; the cache key clears it
            // on a clone so identical queries from different requests share an entry.
            query.Comment = $" Request ID: {RequestId} ";
        }

        var mScope = TraceEventsLogger.DeriveTraceEventsLogScope("Getting query result", $"CacheEnabled: {cacheEnabled}, Query: {query}");
        try
        {
            if (cacheEnabled)
            {
                return await GetQueryResultWithCacheAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);
            }

            var queryResult = await CalculateQueryResultAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);

            // Raw marks a result that bypassed the cache.
            return new QueryResult(queryResult.QueryData, queryResult.ExecutedQueryString, FromCacheState.Raw);
        }
        finally
        {
            mScope?.Dispose();
        }
    }

    private async Task<QueryResult> GetQueryResultWithCacheAsync(string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow, string? userName, CancellationToken cToken)
    {
        string cacheKey;
        using (TraceEventsLogger.DeriveTraceEventsLogScope("Calculating cache key"))
        {
            cacheKey = await GetQueryCacheKeyAsync(connectionString, query, maxRows, kerberosFlow, cToken);
        }

        // Starts as Cache; the factory below runs only on a miss and switches it to PrimaryCache,
        // so after GetOrSetAsync this tells whether the query was executed.
        FromCacheState cacheState = FromCacheState.Cache;
        var mScope = TraceEventsLogger.DeriveTraceEventsLogScope("Trying to find previously cached query result", $"Key: {cacheKey}");
        try
        {
            var result = await MemoryCache.GetOrSetAsync(cacheKey,
                                                         async (ctx, ct) =>
                                                         {
                                                             using var missingCacheScope = TraceEventsLogger.DeriveTraceEventsLogScope("Missing cache for query result, getting datasource query result", $"Query: {query}");

                                                             cacheState = FromCacheState.PrimaryCache;

                                                             return await CalculateQueryResultAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);
                                                         },
                                                         null,
                                                         null,
                                                         cToken
            );

            if (cacheState == FromCacheState.PrimaryCache)
            {
                mScope?.Log("Cache not found, executed query result on datasource");
            }
            else if (cacheState == FromCacheState.Cache)
            {
                mScope?.Log("Returning cached query result");
            }

            // Callers receive the result of DeepCopy rather than the data object held by the
            // cache; null data stays null.
            return new QueryResult(result.QueryData?.DeepCopy(), result.ExecutedQueryString, cacheState);
        }
        finally
        {
            mScope?.Dispose();
        }
    }

    private async Task<string> GetQueryCacheKeyAsync(string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow, CancellationToken cToken)
    {
        // Cloned so clearing the comment does not alter the query that will be executed.
        var queryForKey = query.Clone();
        queryForKey.Comment = string.Empty;

        // E.g. maxRows 100 appends "_100"; without maxRows nothing is appended, so limited and
        // unlimited queries get different keys.
        string rawKey = $"{connectionString}_{queryForKey}";

        if (maxRows.HasValue)
        {
            rawKey += $"_{maxRows}";
        }

        if (kerberosFlow)
        {
            // In kerberos flow the user ID is appended without a separator, so cached results are
            // not shared between users.
            var currentUserId = await UsersService.GetCurrentUserIdAsync(cToken);
            rawKey += currentUserId;
        }

        // Hashing gives a fixed-length key however long the connection string and query are.
        return CryptographyHelper.GetSHA256StringHash(rawKey);
    }
}
