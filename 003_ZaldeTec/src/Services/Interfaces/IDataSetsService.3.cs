/*
 * Declares the data-set operations offered to callers: bulk copying existing data sets for an
 * owner and adding workspace or standalone source applications. Each call returns an operation
 * result instead of throwing; the add methods default their cancellation token.
 */
using System.Security.Claims;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services.Interfaces;

public interface IDataSetsService
{
    Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicate(IReadOnlyList<Models.DataSet> dataSets, string ownerId, CancellationToken cToken);

    Task<IOperationResult> AddWorkspaceWithExistingDataSet(
        DataSetViewModel dataSetInput,
        int id,
        ClaimsPrincipal user,
        CancellationToken cancellationToken = default);

    Task<IOperationResult> AddSourceWithNewDataSet(
        DataSetViewModel dataSetInput,
        ClaimsPrincipal user,
        CancellationToken cancellationToken = default);
}
