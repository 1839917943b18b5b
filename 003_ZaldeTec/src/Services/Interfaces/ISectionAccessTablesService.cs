/*
 * Manages one section access table per application. It covers creating a table from a dataset,
 * reading, updating and deleting it, managing relationships between tables, and duplicating or
 * replacing a table across applications. It also answers per-user questions about row filters and
 * omitted fields. Applications are identified by int ids, except in
 * CurrentUserHasAccessToMetaInformationAsync, which takes a Guid.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.DTOs;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.Models.IdentityModel;

namespace ZaldeTec.Services.Interfaces;

public interface ISectionAccessTablesService
{
    /// <summary>
    /// CreateAsync and CheckDataSetAsync take the same dataset and application ids, and both return
    /// a bare operation result.
    /// </summary>
    Task<IOperationResult> CreateAsync(int datasetId, int applicationId, CancellationToken cToken = default);
    Task<IOperationResult> DeleteAsync(int id, CancellationToken cToken = default);

    Task<IOperationResult> CheckDataSetAsync(int datasetId, int applicationId, CancellationToken cToken = default);
    Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(int applicationId, CancellationToken cToken = default);
    Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int tableId, UpdateSectionAccessTableRepositoryModel model, CancellationToken cToken = default);
    Task<OperationResult<bool>> UserHasOmitsOnFieldsAsync(string userId, IEnumerable<DataSetFieldDTO> fieldsDtos, int applicationId, CancellationToken cToken = default);
    Task<OperationResult<List<DataFilterGroup>>> GetApplicationRlsForUserAsync(string userId, int applicationId, IEnumerable<int> fieldsIds, CancellationToken cToken = default);
    Task<OperationResult<IEnumerable<DataSetFieldDTO>>> RemoveOmitFieldsForUserAsync(string userId, int applicationId, List<DataSetFieldDTO> fieldsDtos, CancellationToken cToken = default);

    /// <summary>
    /// fieldsMapping is an int-to-int map of field ids used when copying from the source
    /// application to the target one.
    /// </summary>
    Task<IOperationResult<SectionAccessTableRepositoryModel>> DuplicateAsync(
        int sourceApplicationId,
        int targetApplicationId,
        IReadOnlyDictionary<int, int> fieldsMapping,
        CancellationToken cToken = default);
    Task<IOperationResult> ReplaceAsync(
        int sourceApplicationId,
        int targetApplicationId,
        CancellationToken cToken = default);

    Task<OperationResult<QueryResult>> GetAccessTableDataAsync(string userId, int applicationId, CancellationToken cToken = default);
    Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default);
    Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId, SectionAccessTableRelationshipViewModel input, CancellationToken cToken = default);
    /// <summary>
    /// The table argument is optional and defaults to null.
    /// </summary>
    Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(
        Guid appId,
        SectionAccessTableRepositoryModel? sectionAccessTable = null,
        CancellationToken cToken = default);
    /// <summary>
    /// cToken has no default on this member, so callers must supply one.
    /// </summary>
    Task<IOperationResult<DataSetRelatedDataDto>> GetDataSetRelatedDataAsync(int applicationId, int dataSetId, CancellationToken cToken);

    /// <summary>
    /// currentUserId is nullable and has a default, so callers may leave it out.
    /// </summary>
    Task<IOperationResult> CheckAccessToTransformAsync(int applicationId, string? currentUserId = default, CancellationToken cToken= default);
}
