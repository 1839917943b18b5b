/*
 * Declares the data set service: single and bulk deletion, single and bulk duplication, creation
 * and change from a view model for a claims principal, field updates, ETL transfer start, loading
 * into the data warehouse, admin relation info, name evaluation, access checks and import preview.
 */
using System.Security.Claims;
using ZaldeTec.Core.Operations;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services.Interfaces;

public interface IDataSetsService
{
    /// <summary>
    /// needAudit defaults to true, as it does in BulkDeleteDataSetsAsync.
    /// </summary>
    Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit = true, CancellationToken cToken = default);
    
    /// <summary>
    /// Дублирует объект <see cref="DataSet"/> и сохраняет в БД.
    /// </summary>
    /// <param name="dataSet">Объект, подлежащий дублированию.</param>
    /// <param name="ownerId">Идентификатор пользователя, инициировавшего операцию.</param>
    /// <param name="cToken">Токен отмены асинхронной операции.</param>
    /// <returns>Копия объекта <see cref="DataSet"/>.</returns>
    Task<DataSet> DuplicateDataSetAsync(DataSet dataSet, string ownerId, CancellationToken cToken = default);
    /// <summary>
    /// Bulk counterpart of DuplicateDataSetAsync over a read-only list with a single owner id,
    /// wrapping a BulkDuplicateDataSetsResult in an operation result.
    /// </summary>
    Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicateDataSetsAsync(IReadOnlyList<DataSet> dataSets, string ownerId, CancellationToken cToken = default);
    
    Task<IOperationResult> BulkDeleteDataSetsAsync(int[] dataSetIds, bool needAudit = true, CancellationToken cToken = default);
    
    [Obsolete("Использовать ModelService.GetDataSetsForReplaceAsync. Удалить после замены внешнего API на POST model/[appId]/replaced-datasets/list.")]
    Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetReplaceDataSetsAsync(Guid appId, ClaimsPrincipal user, CancellationToken cancellationToken);
    Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput, ClaimsPrincipal user, CancellationToken cancellationToken);
    
    Task<IOperationResult> ChangeDataSetAsync(DataSetViewModel dataSetInput, int id, 
        ClaimsPrincipal user, CancellationToken cancellationToken);
    /// <summary>
    /// Receives the existing entity, the new view model, a flag for differing data sources and the
    /// old name together; its cancellation token is optional, unlike in ChangeDataSetAsync.
    /// </summary>
    Task<IOperationResult> UpdateDataSetFieldsAsync(DataSet sourceDataSet, DataSetViewModel dataSetInput,
        bool areDataSourcesDifferent, string oldDataSetName, CancellationToken cancellationToken = default);

    /// <summary>
    /// forceTransferStart has no default, and the user is given by both id and name.
    /// </summary>
    Task StartEtlTransferAsync(
        EtlTable etlTable,
        string userId,
        string userName,
        bool forceTransferStart,
        CancellationToken cancellationToken);
    
    Task<IOperationResult<int>> LoadDataSetToDwhAsync(int dataSetId, bool forceReload, ClaimsPrincipal user, CancellationToken cToken = default);
    
    Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetRelatedAsync(int dataSetId);
    
    Task<OperationResult<DataSetNamingResolutionDto>> EvaluateNameAsync(string desiredName, CancellationToken cToken = default);
    
    /// <summary>
    /// Returns a ResourceAccessibilityCheckResult directly, not an operation result, for a set of
    /// data set ids, one operation type and one user; checkAssociatedDataSets has no default, so
    /// each caller must choose it.
    /// </summary>
    Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(
        IEnumerable<int> dataSetIds,
        AllowOperationType operationType,
        string userId,
        bool checkAssociatedDataSets,
        CancellationToken cToken = default);

    /// <summary>
    /// Join and union variant: one transformable data set id is checked together with the
    /// transforming ids for the same user, with no operation type argument.
    /// </summary>
    Task<ResourceAccessibilityCheckResult> CheckJoinAndUnionDataSetAccessibilityAsync(
        int transformableDataSetId,
        IEnumerable<int> transformingDataSetIds,
        string userId,
        bool checkAssociatedDataSets,
        CancellationToken cToken = default);

    Task<IReadOnlyList<DataSet>> GetDataSetsByApplicationAsync(int appId);
    
    Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreviewAsync(int dataSetId, CancellationToken cToken = default);
}
