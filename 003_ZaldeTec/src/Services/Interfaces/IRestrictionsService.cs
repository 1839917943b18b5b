/*
 * Declares per-application restriction lookups keyed by a Guid. They return row-level filter
 * groups for the current user and details of fields omitted on datasets.
 */
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.DTOs.DataSetFields;

namespace ZaldeTec.Services.Interfaces;

public interface IRestrictionsService
{
    /// <summary>
    /// cancellationToken has no default here, unlike the other three members.
    /// </summary>
    Task<List<DataFilterGroup>> GetApplicationRlsForCurrentUserAsync(Guid applicationId, CancellationToken cancellationToken);
    Task<bool> UserHasOmitsOnFieldsAsync(IEnumerable<DataSetFieldDTO> fields, Guid applicationId, CancellationToken cancellationToken = default);
    Task<List<int>> GetOmitFieldsIdsAsync(int datasetId, Guid applicationId, CancellationToken cancellationToken = default);
    Task<bool> ExistRLsOmitOnDataSetAsync(int datasetId, Guid applicationId, CancellationToken cancellationToken = default);
}
