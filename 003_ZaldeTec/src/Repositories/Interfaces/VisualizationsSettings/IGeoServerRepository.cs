/*
 * Contract for GeoServer entities with get by id, create, update and delete, each wrapped in an
 * OperationResult. There is no list by filter.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

/// <summary>
/// Data access for geo server.
/// </summary>
public interface IGeoServerRepository
{
    Task<OperationResult<GeoServer>> GetByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<GeoServer>> CreateAsync(GeoServer entity, CancellationToken cToken = default);

    /// <summary>
    /// The id picks the row to change.
    /// </summary>
    Task<OperationResult<GeoServer>> UpdateAsync(int id, GeoServer entity, CancellationToken cToken = default);

    Task<OperationResult<GeoServer>> DeleteByIdAsync(int id, CancellationToken cToken = default);
}
