/*
 * Declares a facade that evaluates section access restrictions for a user within an application
 * and returns dashboard or model preview restriction snapshots. Each call takes a section access
 * table, the data set fields to check, the user id and the application id. Each call wraps its
 * snapshot in a SectionAccessResult.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.Services.SectionAccess.Snapshots;

namespace ZaldeTec.Services.SectionAccess.Interfaces;

/// <summary>
/// Facade for section access operations on applications/dashboards (dashboard restrictions, model preview).
/// </summary>
public interface ISectionAccessTablesFacade
{
  Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
    SectionAccessTableRepositoryModel sectionTable,
    List<DataSetFieldDTO> fieldsToCheck,
    string userId,
    int applicationId,
    CancellationToken cToken = default);

  /// <summary>
  /// Overload that takes the section access table as a DTO instead of a repository model.
  /// </summary>
  Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
    SectionAccessTableDTO sectionTable,
    List<DataSetFieldDTO> fieldsToCheck,
    string userId,
    int applicationId,
    CancellationToken cToken = default);

  Task<SectionAccessResult<ModelPreviewRestrictionsSnapshot>> GetModelPreviewRestrictionsForUserAsync(
    SectionAccessTableRepositoryModel sectionTable,
    List<DataSetFieldDTO> fieldsToCheck,
    string userId,
    int applicationId,
    CancellationToken cToken = default);
}
