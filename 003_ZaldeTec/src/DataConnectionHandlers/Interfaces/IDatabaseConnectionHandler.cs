using System.Data.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DataConnectionHandlersDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataConnectionHandlers.Interfaces;

/// <summary>
/// A database source: connections, connection strings and queries.
/// </summary>
public interface IDatabaseConnectionHandler : IDataConnectionHandler
{
    /// <summary>
    /// The name of the connection string's server parameter (Host, Server, ...).
    /// </summary>
    string ServerParamName { get; }

    DbConnection CreateConnection(string? connectionString = null);

    string GetConnectionStringFromParameters(IEnumerable<DataSourceParameter> dataSourceParameters);

    string GetUpdatedConnectionString(string connectionString, ConnectionStringParametersDTO parameters);

    /// <summary>
    /// Runs the SQL as given.
    /// </summary>
    Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows,
        bool kerberosFlow = false, string? userName = null, CancellationToken cToken = default);

    /// <summary>
    /// Runs the query, through the result cache unless etl or noCache is set.
    /// </summary>
    Task<QueryResult> GetQueryResultAsync(string connectionString, QueryBuilder query, int? maxRows, bool etl,
        bool kerberosFlow = false, bool noCache = false, string? userName = null, CancellationToken cToken = default);

    Exception GetBusinessException(Exception ex, bool isDwh);
}
