/*
 * Handles datasets arranged as a parent-child tree. It checks for children, finds a parent,
 * creates and removes sub datasets, builds tree nodes from a dataset or its id, duplicates a node
 * and removes nodes tied to a data source.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Services.SubDatasets;

namespace ZaldeTec.Services.Interfaces;

public interface ISubDatasetsService
{
    Task<bool> CheckHasDatasetChildrenAsync(int parentDatasetId, CancellationToken cToken = default);
    Task<DataSet> GetParentAsync(int childDatasetId, CancellationToken cToken = default);
    /// <summary>
    /// The nullable return allows a default when no parent id is available, unlike GetParentAsync,
    /// which returns a DataSet.
    /// </summary>
    Task<int?> GetParentDatasetIdOrDefaultAsync(int childDatasetId, CancellationToken cToken = default);
    Task<DataSet> CreateSubDatasetAsync(CreateSubDatasetArgs createArgs, CancellationToken cToken = default);
    /// <summary>
    /// The caller supplies the loading step as loadToStorage, a delegate that takes a DataSet and a
    /// token and returns a Task.
    /// </summary>
    Task LoadTreeDataAsync(Func<DataSet, CancellationToken, Task> loadToStorage, DataSet dataset, CancellationToken cToken = default);
    Task<IOperationResult> RemoveSubDatasetAsync(int datasetId, CancellationToken cToken = default);
    Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(DataSet dataSet, CancellationToken cToken = default);
    Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(int dataSetId, CancellationToken cToken = default);
    Task DuplicateSubDatasetTreeNodeAsync(DataSet originalDataSet, DataSet duplicatedDataSet, CancellationToken cToken = default);
    Task RemoveTreeNodesAssociatedDataSourceAsync(int dataSourceId, CancellationToken cToken = default);
}
