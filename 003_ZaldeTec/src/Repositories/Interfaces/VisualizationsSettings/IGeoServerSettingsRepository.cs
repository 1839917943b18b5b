/*
 * Contract for GeoServerSetting entities: get by id, create, update, delete and a filtered list,
 * each wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

/// <summary>
/// Data access for geo server settings.
/// </summary>
public interface IGeoServerSettingsRepository
{
    Task<OperationResult<GeoServerSetting>> GetByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<GeoServerSetting>> CreateAsync(GeoServerSetting entity, CancellationToken cToken = default);

    Task<OperationResult<GeoServerSetting>> UpdateAsync(int id, GeoServerSetting entity, CancellationToken cToken = default);

    Task<OperationResult<GeoServerSetting>> DeleteByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Takes a general IQueryFilter rather than a dedicated filter type, so any IQueryFilter
    /// implementation can be passed.
    /// </summary>
    Task<OperationResult<List<GeoServerSetting>>> GetAllWhereAsync(IQueryFilter filter, CancellationToken cToken = default);
}
