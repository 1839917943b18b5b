/*
 * Manages sub-datasets: datasets made from a non-direct parent dataset that copy its fields and
 * draw on a data source and default parameters from the locator. Parent–child links are kept as
 * SubDatasetTreeNode rows sharing a TreeId. A new tree gets its id from a context sequence, and
 * its root node stands for the first parent. Creation, duplication and removal only add, update or
 * remove entities on the shared database context. None of the methods calls SaveChanges, so every
 * change stays pending in that context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.SubDatasets;

public sealed class SubDatasetsService : ISubDatasetsService
{
    /// <summary>
    /// The one context every method reads and stages changes on, so the dataset and tree nodes from
    /// a single call are tracked together.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies new TreeId values when a parent dataset gets its first child.
    /// </summary>
    private readonly IZaldeTecContextSequenceService _sequenceService;
    private readonly ISubDatasetLocator _subDatasetLocator;

    public SubDatasetsService(
        ZaldeTecDatabaseContext db, 
        ISubDatasetLocator subDatasetLocatorService,
        IMapper mapper, 
        IZaldeTecContextSequenceService sequenceService)
    {
        _db = db;
        _mapper = mapper;
        _sequenceService = sequenceService;
        _subDatasetLocator = subDatasetLocatorService;
    }

    public async Task<DataSet> CreateSubDatasetAsync(CreateSubDatasetArgs createArgs, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(createArgs);
        
        // FindAsync can return an entity the context already tracks before it queries the
        // database; a missing parent is reported as an argument error, not as not-found.
        var parentDataset = await _db.DataSets.FindAsync([createArgs.ParentId], cToken)
                            ?? throw new ArgumentException($"Cannot find dataset with id={createArgs.ParentId}",
                                nameof(createArgs));

        if (parentDataset.IsDirect)
        {
            throw new SubDatasetParentIsDirectException(parentDataset, "Parent dataset must be non direct");
        }

        // A parent that is itself a sub-dataset keeps the SubDataset type, so nested datasets stay
        // marked as sub-datasets. Any other type is changed to SubDatasetParent.
        if (parentDataset.Type != EtlTableType.SubDataset)
        {
            parentDataset.Type = EtlTableType.SubDatasetParent;
            _db.DataSets.Update(parentDataset);
        }
        
        var subDatasetSource = await _subDatasetLocator.GetDatasourceAsync(createArgs.ParentId, cToken);
        
        var referenceParentFields = await _db.DataSetFields
            .Where(dsf => dsf.EtlTableId == createArgs.ParentId)
            .ToListAsync(cToken);

        // The parent's field rows are mapped into new DataSetField objects, and the new dataset
        // owns these copies.
        var createdFields = _mapper.Map<List<DataSetField>>(referenceParentFields);
        var createdDataset = new DataSet
        {
            Name = createArgs.Name,
            Description = createArgs.Description,
            CreateDate = DateTime.UtcNow,
            DataSourceId = subDatasetSource.Id,
            OwnerId = createArgs.OwnerId,
            Type = EtlTableType.SubDataset,
            Fields = createdFields,
            Parameters = await _subDatasetLocator.GetDefaultDatasetParameters(createArgs.ParentId, cToken),
            IsDirect = false
        };

        // The dataset is not saved yet; the tree node only references it through navigation, so
        // the dataset and its node are inserted together when the context is saved.
        await AddSubDatasetToTreeAsync(createdDataset, createArgs.ParentId, cToken);

        return createdDataset;
    }

    private Task AddSubDatasetToTreeAsync(
        DataSet subDataset,
        int parentDatasetId,
        CancellationToken cToken = default)
        => ResolveSubDatasetsTreeOnAddAsync(subDataset, parentDatasetId, cToken);

    public async Task<IOperationResult> RemoveSubDatasetAsync(int datasetId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId, IdentifierType.Dataset, nameof(datasetId), nameof(RemoveSubDatasetAsync));
        
        DataSet? removingDataset = await _db.DataSets.FindAsync([datasetId], cToken);
        if (removingDataset == null)
        {
            return OperationResult.NotFound();
        }
        
        // The removal is staged before the node check, so the error result below still leaves the
        // dataset marked for removal in the context.
        _db.DataSets.Remove(removingDataset);

        SubDatasetTreeNode? removingNode = await _db.SubDatasetTreeNodes
            .FirstOrDefaultAsync(node => node.DatasetId == datasetId, cToken);
        
        if (removingNode == null)
        {
            return OperationResult.Error(new ArgumentException($"Dataset with id='{datasetId}' is not sub dataset. Inapplicable operation.", nameof(datasetId)));
        }
        
        IQueryable<SubDatasetTreeNode> subTreeNodes = _db.SubDatasetTreeNodes
            .Where(node => node.TreeId == removingNode.TreeId);

        // This query runs against the database, where the dataset removal is still pending. The
        // whole tree is dropped only when each node is this dataset's node or has no dataset.
        // Example: root node for dataset 5 with a child for dataset 7; removing 7 keeps the tree,
        // because the root still points at 5.
        if (await subTreeNodes.AllAsync(node => 
                node.DatasetId == removingDataset.Id || node.DatasetId == null, cToken))
        {
            _db.SubDatasetTreeNodes.RemoveRange(subTreeNodes);
        }
        
        return OperationResult.Success();
    }

    public Task<bool> CheckHasDatasetChildrenAsync(int parentDatasetId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(CheckHasDatasetChildrenAsync));
        
        return _db.SubDatasetTreeNodes.CheckHasDatasetChildrenAsync(parentDatasetId, cToken);
    }

    public async Task LoadTreeDataAsync(
        Func<DataSet, CancellationToken, Task> loadToStorage,
        DataSet dataset,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(loadToStorage);
        
        // A dataset with no tree node is neither a parent nor a sub-dataset, so it goes straight
        // to the storage callback.
        var bottomParentNode = await _db.SubDatasetTreeNodes
            .Where(node => node.DatasetId == dataset.Id)
            .FirstOrDefaultAsync(cToken);

        if (bottomParentNode == null)
        {
            await loadToStorage(dataset, cToken);
            return;
        }
        
        await LoadSubDatasetsToStorageAsync(bottomParentNode, loadToStorage, cToken);
    }
    
    private async Task LoadSubDatasetsToStorageAsync(
        SubDatasetTreeNode parentNode,
        Func<DataSet, CancellationToken, Task> loadToStorage,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(parentNode);
        ArgumentNullException.ThrowIfNull(loadToStorage);
        
        // All nodes of the tree are loaded with their datasets, and the tree is built in memory.
        // This saves a query per level when walking the tree from the given node.
        var nodes = await _db.SubDatasetTreeNodes
            .Where(node => node.TreeId == parentNode.TreeId)
            .Include(node => node.Dataset)
            .ToListAsync(cToken);

        var firstBoundedNode = nodes
            .ToSubDatasetsTree()
            .GetFirstBoundedNodeOrDefault(parentNode);
    }
    
    private async Task ResolveSubDatasetsTreeOnAddAsync(
        DataSet createdSubDataset, 
        int parentDatasetId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(createdSubDataset);
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(ResolveSubDatasetsTreeOnAddAsync));
        
        // The first child of a parent starts a new tree, and later children are attached to the
        // parent's existing node. A parent that is itself a sub-dataset already has a node, so its
        // children join the same tree.
        var parentNode = await _db.SubDatasetTreeNodes.FirstOrDefaultAsync(node => node.DatasetId == parentDatasetId, cToken);
        if (parentNode == null)
        {
            await CreateSubDatasetsTreeAsync(createdSubDataset, parentDatasetId, cToken);
        }
        else
        {
            CreteNodeToParent(parentNode, createdSubDataset);
        }
    }
    
    private void CreteNodeToParent(SubDatasetTreeNode parentNode, DataSet createdSubDataset)
    {
        ArgumentNullException.ThrowIfNull(parentNode);
        ArgumentNullException.ThrowIfNull(createdSubDataset);
        
        // Setting the Parent and Dataset navigations, not ids, lets the context add the related
        // new entities in the same graph.
        var createNode = new SubDatasetTreeNode
        {
            Dataset = createdSubDataset,
            Parent = parentNode,
            TreeId = parentNode.TreeId
        };
        
        _db.SubDatasetTreeNodes.Add(createNode);
    }
    
    private async Task CreateSubDatasetsTreeAsync(
        DataSet createdSubDataset, 
        int parentDatasetId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(createdSubDataset);
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(CreateSubDatasetsTreeAsync));

        // A fresh TreeId from the sequence keeps separate trees apart without querying existing
        // TreeIds.
        int nextSubDatasetTreeId = await _sequenceService
            .GetNexSequenceValueAsync(ZaldeTecDatabaseContext.ContextSequences.SubDatasetTreeId, cToken);

        // This root node is never added on its own. Adding the child node below reaches it through
        // the Parent reference, so the context adds both.
        var subDatasetTreeNode = new SubDatasetTreeNode
        {
            DatasetId = parentDatasetId,
            ParentId = default,
            Parent = null,
            TreeId = nextSubDatasetTreeId
        };
        
        CreteNodeToParent(subDatasetTreeNode, createdSubDataset);
    }

    public Task<DataSet?> GetParentAsync(int childDatasetId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(childDatasetId, IdentifierType.Dataset, nameof(childDatasetId), nameof(GetParentAsync));
        
        // SingleOrDefaultAsync returns null when the dataset has no node and throws if it has more
        // than one node.
        return _db.SubDatasetTreeNodes
            .Where(node => node.DatasetId == childDatasetId)
            .Select(node => node.Parent!.Dataset!)
            .SingleOrDefaultAsync(cToken);
    }
    
    public Task<int?> GetParentDatasetIdOrDefaultAsync(int childDatasetId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(childDatasetId, IdentifierType.Dataset, nameof(childDatasetId), nameof(GetParentDatasetIdOrDefaultAsync));
        
        // Returns null both when the dataset has no node and when its node is a tree root with no
        // parent.
        return _db.SubDatasetTreeNodes
            .Where(node => node.DatasetId == childDatasetId)
            .Select(node => node.ParentId != null ? node.Parent!.DatasetId : null)
            .SingleOrDefaultAsync(cToken);
    }

    public Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(DataSet dataSet, CancellationToken cToken = default)
        => GetSubDatasetTreeNodeAsync(dataSet.Id, cToken);
    
    
    public async Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(int dataSetId, CancellationToken cToken = default)
    {
        try
        {
            // FirstAsync throws InvalidOperationException when no node matches; that case is
            // rethrown as the sub-dataset specific exception, with the cause kept.
            return await _db.SubDatasetTreeNodes.FirstAsync(node => node.DatasetId == dataSetId);
        }
        catch (InvalidOperationException e)
        {
            throw new SubDatasetNodeNotExistException(e.Message, e);
        }
    }

    public async Task DuplicateSubDatasetTreeNodeAsync(DataSet originalDataSet, DataSet duplicatedDataSet, CancellationToken cToken = default)
    {
        // A missing node for the original dataset surfaces here as
        // SubDatasetNodeNotExistException.
        var originalSubDatasetTreeNode = await GetSubDatasetTreeNodeAsync(originalDataSet, cToken);
        
        // A root node stands for a parent dataset, not a sub-dataset, so a duplicate of a root
        // gets no node.
        if (originalSubDatasetTreeNode.ParentId == null)
        {
            return;
        }
        
        int? originalParentId = await _db.SubDatasetTreeNodes
            .Where(node => node.Id == originalSubDatasetTreeNode.ParentId)
            .Select(node => node.DatasetId)
            .FirstOrDefaultAsync(cToken);

        if (originalParentId != null)
        {
            // The duplicate is attached under the original's parent dataset, so it becomes a
            // sibling of the original in the same tree.
            await AddSubDatasetToTreeAsync(duplicatedDataSet, originalParentId.Value, cToken);
        }
    }

    public async Task RemoveTreeNodesAssociatedDataSourceAsync(int dataSourceId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(dataSourceId, IdentifierType.DataSource, nameof(dataSourceId), nameof(RemoveTreeNodesAssociatedDataSourceAsync));
        
        // Nodes without a dataset compare as -1, which leaves them out for any dataSourceId other
        // than -1.
        SubDatasetTreeNode[] treeNodesDeletable = await _db.SubDatasetTreeNodes
            .Where(s => (s.Dataset == null ? -1 : s.Dataset.DataSourceId) == dataSourceId)
            .ToArrayAsync();
        
        // Children of nodes about to be deleted get their ParentId cleared first. This detaches
        // them so they do not keep pointing at removed nodes when the changes are saved.
        await foreach(var node in _db.SubDatasetTreeNodes
                .Where(s => s.Parent == null ? false:  treeNodesDeletable.Contains(s.Parent))
                .AsAsyncEnumerable()
                .WithCancellation(cToken))
        {
            node.ParentId = null;
        }
        
        _db.RemoveRange(treeNodesDeletable);
    }
}
