/*
 * Declares the data set lifecycle: deleting one or many, duplicating one or many for an owner,
 * creating and changing from a view model, updating fields, starting an ETL transfer and reading
 * admin-related data. It also carries a deprecated lookup of replaceable data sets.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.ViewModels.DataSet;
using System.Security.Claims;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Services.Interfaces;

public interface IDataSetsService
{
    /// <summary>
    /// needAudit defaults to true here and in BulkDeleteDataSetsAsync, so a caller must pass false
    /// to change it.
    /// </summary>
    Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit = true, CancellationToken cToken = default);
    /// <summary>
    /// Returns the DataSet directly rather than an operation result, unlike the bulk form below.
    /// </summary>
    Task<DataSet> DuplicateDataSetAsync(DataSet dataSet, string ownerId, CancellationToken cToken = default);
    /// <summary>
    /// Takes a read-only list and a single ownerId, and returns a BulkDuplicateDataSetsResult
    /// inside an operation result.
    /// </summary>
    Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicateDataSetsAsync(IReadOnlyList<DataSet> dataSets, string ownerId, CancellationToken cToken = default);
    Task<IOperationResult> BulkDeleteDataSetsAsync(int[] dataSetIds, bool needAudit = true, CancellationToken cToken = default);
    /// <summary>
    /// Получить все наборы данных примененные в документе с типом источника данных Microsoft SQL server 
    /// </summary>
    [Obsolete("Использовать ModelService.GetDataSetsForReplaceAsync. Удалить после замены внешнего API на POST model/[appId]/replaced-datasets/list.")]
    Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetReplaceDataSetsAsync(Guid appId, ClaimsPrincipal user, CancellationToken cancellationToken);

    /// <summary>
    /// Создать набор данных
    /// </summary>
    Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput, ClaimsPrincipal user, CancellationToken cancellationToken);

    /// <summary>
    /// Изменить набор данных
    /// </summary>
    Task<IOperationResult> ChangeDataSetAsync(DataSetViewModel dataSetInput, int id, ClaimsPrincipal user, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the source DataSet, the input view model, an areDataSourcesDifferent flag and the old
    /// name, so the caller supplies both the previous and the new state.
    /// </summary>
    Task<IOperationResult> UpdateDataSetFieldsAsync(DataSet sourceDataSet, DataSetViewModel dataSetInput, bool areDataSourcesDifferent, string oldDataSetName, CancellationToken cancellationToken = default);
    /// <summary>
    /// forceTransferStart has no default. The caller passes both userId and userName.
    /// </summary>
    Task StartEtlTransferAsync(EtlTable etlTable, string userId, string userName, bool forceTransferStart, CancellationToken cancellationToken);

    /// <summary>
    /// The only member here without a cancellation token.
    /// </summary>
    Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetRelatedAsync(int dataSetId);
}
