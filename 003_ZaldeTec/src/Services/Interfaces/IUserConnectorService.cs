/*
 * Generic contract for user connectors of type T. It reports whether any connector or any lazy
 * connector is enabled, counts connectors and lists them paged or unpaged. It also creates, reads,
 * updates and deletes them by int id, links users to connectors, lists the active ones and checks
 * a connection with given settings.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services.Interfaces;

public interface IUserConnectorService<T>
{
    Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default);
    Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default);
    Task<IOperationResult<T>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<T>>> GetAllConnectorsAsync(BasePaginator paginator, CancellationToken cToken = default);
    /// <summary>
    /// Every query argument defaults to null and may be left out.
    /// </summary>
    Task<IOperationResult<PagedList<T>>> GetConnectorsPageAsync(IQueryPaging paging = null, IQueryFilter filter = null, IEnumerable<IQueryOrdering> sort = null,
        IQuerySearchFilter search = null, CancellationToken cToken = default);
    Task<IOperationResult<T>> GetConnectorByIdAsync(int id, CancellationToken cToken = default);
    Task<IOperationResult<T>> CreateConnectorAsync(T value, CancellationToken cToken = default);
    Task<IOperationResult<T>> UpdateConnectorAsync(int id, T value, CancellationToken cToken = default);
    Task<IOperationResult> DeleteConnectorAsync(int id, CancellationToken cToken = default);
    Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default);
    /// <summary>
    /// afterSaveChanges has no default, so each caller states it explicitly.
    /// </summary>
    Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<T>>> GetActiveConnectorsAsync(CancellationToken cToken = default);
    /// <summary>
    /// Takes a T value as the settings and reports only success or failure through a bare operation
    /// result.
    /// </summary>
    Task<IOperationResult> CheckConnectionAsync(T settings, CancellationToken cToken = default);
    /// <summary>
    /// Checks lazy connectors, separately from IsAnyConnectorEnabledAsync.
    /// </summary>
    Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default);
}
