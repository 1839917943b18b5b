/*
 * Creates, links, queries and removes sub datasets, which are datasets built from a non-direct
 * parent dataset and recorded as SubDatasetTreeNode rows that share a TreeId. On creation the
 * parent is checked and marked, its fields are copied through AutoMapper, and the new DataSet is
 * attached either under the parent's existing node or under a new root node that starts a tree
 * with a sequence-drawn TreeId. Removal, duplication and data-source cleanup edit the same node
 * rows, and the lookup methods read parent links from them. None of these methods calls
 * SaveChanges, so every added, updated or removed entity stays pending in the shared context until
 * a caller saves it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.SubDatasets;

public sealed class SubDatasetsService : ISubDatasetsService
{
    /// <summary>
    /// Every method reads and tracks entities through this one context, so changes from several
    /// calls can be saved together.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _mapper;
    private readonly IZaldeTecContextSequenceService _sequenceService;

    private readonly ISubDatasetLocator _subDatasetLocator;

    public SubDatasetsService(
        ZaldeTecDatabaseContext db,
        ISubDatasetLocator subDatasetLocatorService,
        IMapper mapper,
        IZaldeTecContextSequenceService sequenceService
    )
    {
        _db = db;
        _mapper = mapper;
        _sequenceService = sequenceService;
        _subDatasetLocator = subDatasetLocatorService;
    }

    public async Task<DataSet> CreateSubDatasetAsync(CreateSubDatasetArgs createArgs, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(createArgs);

        // FindAsync looks in the change tracker before querying by key, so a parent added but not
        // yet saved on this context is also found.
        var parentDataset = await _db.DataSets.FindAsync([createArgs.ParentId], cToken);
        if (parentDataset is null) throw new ArgumentException($"Cannot find dataset with id={createArgs.ParentId}", nameof(createArgs));
        // Only non-direct datasets may have sub datasets; a direct parent stops creation before
        // any entity is touched.
        if (parentDataset.IsDirect)
        {
            throw new SubDatasetParentIsDirectException(parentDataset, "Parent dataset must be non direct");
        }

        // A parent that is not itself a sub dataset is marked SubDatasetsRoot. A parent
        // that is already a sub dataset keeps its type, so chains of sub datasets stay SubDataSet
        // all the way down.
        if (parentDataset.Type != Core.Enums.EtlTableType.SubDataset)
        {
            // Update marks the parent as modified so its new type is written on the next save; a
            // parent already typed SubDataset is left unmodified.
            parentDataset.Type = Core.Enums.EtlTableType.SubDatasetsRoot;
            _db.DataSets.Update(parentDataset);
        }

        // Locate dataset added new subdataset.
        DataSource subDatasetSource = await _subDatasetLocator.GetDatasourceAsync(parentDatasetId: createArgs.ParentId, cToken: cToken);

        // The new dataset starts with a mapped copy of every field row of the parent, loaded by
        // the parent's id.
        var parentFields = await _db.DataSetFields
            .Where(dsf => dsf.EtlTableId == createArgs.ParentId)
            .ToListAsync(cToken);

        var subDatasetFields = _mapper.Map<List<DataSetField>>(parentFields);

        // create

        var createdSubDataset = new DataSet
        {
            Name = createArgs.Name,
            Description = createArgs.Description,
            CreateDate = DateTime.UtcNow,
            DataSourceId = subDatasetSource.Id,
            OwnerId = createArgs.OwnerId,
            Type = Core.Enums.EtlTableType.SubDataset,
            Fields = subDatasetFields,
            Parameters = await _subDatasetLocator.GetDefaultDatasetParameters(createArgs.ParentId, cToken),
            IsDirect = false
        };

        // Linking into the tree happens before return, so the tree node is tracked along with the
        // returned, still unsaved dataset.
        await AddSubDatasetToTreeAsync(createdSubDataset, createArgs.ParentId, cToken);
        return createdSubDataset;
    }

    /// <summary>
    /// Adds a dataset to the tree under the node of the given parent dataset; both creation and
    /// duplication use it.
    /// </summary>
    private Task AddSubDatasetToTreeAsync(DataSet subDataset, int parentDatasetId, CancellationToken cToken = default)
    {
        // Check whether created subdataset is tree root or another node.
        // This check added because subdataset can be dependent from direct dataset
        // and removal or creation of dependence subdataset mustn't modify tree (because tree is related only with subdatasets).

        return ResolveSubDatasetsTreeOnAddAsync(subDataset, parentDatasetId, cToken);
    }

    /// <summary>
    /// Returns NotFound when no dataset has the id, and an error result when the dataset has no
    /// tree node; otherwise it marks the dataset for deletion and may also remove its whole tree.
    /// </summary>
    public async Task<IOperationResult> RemoveSubDatasetAsync(int datasetId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId, IdentifierType.Dataset, paramName: nameof(datasetId), callerName: nameof(RemoveSubDatasetAsync));

        var removingDataset = await _db.DataSets.FindAsync([datasetId], cToken);
        if (removingDataset is null) return OperationResult.NotFound();

        _db.DataSets.Remove(removingDataset);

        var removingNode = await _db.SubDatasetTreeNodes.FirstOrDefaultAsync(node => node.DatasetId == datasetId, cToken);
        if (removingNode is null) return OperationResult.Error(new ArgumentException($""""Dataset with id='{datasetId}' is not sub dataset. Inapplicable operation."""", nameof(datasetId)));

        // This query is not run here; it is evaluated by the AllAsync check below and again by
        // RemoveRange.
        var removingNodeGroups = _db.SubDatasetTreeNodes.Where(node => node.TreeId == removingNode.TreeId);
        // The tree counts as finished when every node either belongs to the removed dataset or has
        // no dataset. Example: nodes for datasets 5 (root) and 9 with 9 removed give false,
        // because node 5 still has a dataset, so the tree is kept.
        var isLastNode = await removingNodeGroups.AllAsync(node => node.DatasetId == removingDataset.Id || node.DatasetId == null, cToken);
        if (isLastNode)
        {
            // remove tree
            _db.SubDatasetTreeNodes.RemoveRange(removingNodeGroups);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Validates the id and then delegates the child check to a query extension on the node set.
    /// </summary>
    public Task<bool> CheckHasDatasetChildrenAsync(int parentDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, paramName: nameof(parentDatasetId), callerName: nameof(CheckHasDatasetChildrenAsync));
            return _db.SubDatasetTreeNodes.CheckHasDatasetChildrenAsync(parentDatasetId, cToken);
        }

        /// <summary>
        /// A dataset with no tree node goes to loadToStorage on its own; a dataset that has a node
        /// is handled from that node through the tree.
        /// </summary>
        public async Task LoadTreeDataAsync(Func<DataSet, CancellationToken, Task> loadToStorage, DataSet dataset, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dataset);
            ArgumentNullException.ThrowIfNull(loadToStorage);

            var treeRecord = await _db.SubDatasetTreeNodes.FirstOrDefaultAsync(node => node.DatasetId == dataset.Id, cToken);
            if (treeRecord is null)
            {
                await loadToStorage(dataset, cToken);
                return;
            }

            await LoadSubDatasetsToStorageAsync(treeRecord, loadToStorage, cToken);
        }

        private async Task LoadSubDatasetsToStorageAsync(SubDatasetTreeNode parentNode, Func<DataSet, CancellationToken, Task> loadToStorage, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(parentNode);
            ArgumentNullException.ThrowIfNull(loadToStorage);

            // Loads every node of the same tree in one query, with the Dataset navigation included
            // so that tree traversal needs no further loads.
            var treeNodes = await _db.SubDatasetTreeNodes
                .Where(node => node.TreeId == parentNode.TreeId)
                .Include(node => node.Dataset)
                .ToListAsync(cToken);

            // Builds an in-memory tree from the loaded nodes and looks up the first bounded node,
            // starting from parentNode.
            treeNodes.ToSubDatasetsTree()
                .GetFirstBoundedNodeOrDefault(parentNode);
        }

        /// <summary>
        /// The method resolves sub datasets tree for created instance of subdataset.
        /// Depending on current state of tree and parent dataset, the algorithm obtains destination tree node and updates tree.
        /// </summary>
        /// <param name="createdSubDataset">Instance of dataset, which was created.</param>
        /// <param name="parentDatasetId">Parent dataset id related with dataset.</param>
        /// <param name="cToken">Cancellation token.</param>
        /// <exception cref="ArgumentNullException">Argument <paramref name="createdSubDataset" /> was null.</exception>
        /// <exception cref="ArgumentException">Parameter <paramref name="parentDatasetId" /> doesn't contains valid value.</exception>
        private async Task ResolveSubDatasetsTreeOnAddAsync(DataSet createdSubDataset, int parentDatasetId, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(createdSubDataset);
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, paramName: nameof(parentDatasetId), callerName: nameof(ResolveSubDatasetsTreeOnAddAsync));

            // The parent dataset's node decides the path: with no node, the parent becomes the
            // root of a new tree; with a node, the child is added beneath it.
            var parentNode = await _db.SubDatasetTreeNodes.FirstOrDefaultAsync(node => node.DatasetId == parentDatasetId, cToken);
            if (parentNode is null)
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

            // Links are set through navigation properties, so EF Core fills in DatasetId and
            // ParentId on save, even when the dataset or parent node has no key yet.
            var newNode = new SubDatasetTreeNode
            {
                Dataset = createdSubDataset,
                Parent = parentNode,
                TreeId = parentNode.TreeId
            };
            // Add also tracks unsaved entities reachable from the new node, so a new parent node
            // passed in is inserted with it.
            _db.SubDatasetTreeNodes.Add(newNode);
        }

        private async Task CreateSubDatasetsTreeAsync(DataSet createdSubDataset, int parentDatasetId, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(createdSubDataset);
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, paramName: nameof(parentDatasetId), callerName: nameof(CreateSubDatasetsTreeAsync));

            // create parent node with group
            var subDatasetTreeId = await _sequenceService.GetNexSequenceValueAsync(ZaldeTecDatabaseContext.ContextSequences.SubDatasetTreeId, cToken);
            // The root node represents the parent dataset itself and has no parent; it is never
            // added directly but enters the context through the child node's Parent link.
            var newParentNode = new SubDatasetTreeNode
            {
                DatasetId = parentDatasetId,
                ParentId = null,
                Parent = null,

                TreeId = subDatasetTreeId
            };

            CreteNodeToParent(newParentNode, createdSubDataset);
        }

        public Task<DataSet> GetParentAsync(int childDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(childDatasetId, IdentifierType.Dataset, paramName: nameof(childDatasetId), callerName: nameof(GetParentAsync));
            // SingleOrDefaultAsync returns null when the dataset has no node and throws when more
            // than one node refers to it.
            return _db.SubDatasetTreeNodes.Where(node => node.DatasetId == childDatasetId).Select(node => node.Parent.Dataset).SingleOrDefaultAsync(cToken);
        }

        public Task<int?> GetParentDatasetIdOrDefaultAsync(int childDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(childDatasetId, IdentifierType.Dataset, paramName: nameof(childDatasetId), callerName: nameof(GetParentDatasetIdOrDefaultAsync));
            // The explicit null test returns null for a root node rather than following a missing
            // parent; a dataset with no node also yields null.
            return _db.SubDatasetTreeNodes.Where(node => node.DatasetId == childDatasetId).Select(node => node.ParentId == null ? null : node.Parent.DatasetId).SingleOrDefaultAsync(cToken);
        }

        public Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(DataSet dataSet, CancellationToken cToken = default)
        {
            return GetSubDatasetTreeNodeAsync(dataSet.Id, cToken);
        }

        /// <summary>
        /// FirstAsync throws InvalidOperationException when no node matches; that exception is
        /// rethrown as SubDatasetNodeNotExistException, keeping the original as the inner
        /// exception.
        /// </summary>
        public async Task<SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(int dataSetId, CancellationToken cToken = default)
        {
            try
            {
                return await _db.SubDatasetTreeNodes.FirstAsync(node => node.DatasetId == dataSetId);
            }
            catch (InvalidOperationException e)
            {
                throw new SubDatasetNodeNotExistException(e.Message, e);
            }
        }
        
        public async Task DuplicateSubDatasetTreeNodeAsync(DataSet originalDataSet, DataSet duplicatedDataSet, CancellationToken cToken = default)
        {
            // The original must have a tree node, or SubDatasetNodeNotExistException propagates. A
            // root node has no ParentId, so no copy is linked for it.
            var originalSubDatasetTreeNode = await GetSubDatasetTreeNodeAsync(originalDataSet, cToken);
            if (originalSubDatasetTreeNode.ParentId is not { } parentId) return; // return if dataset doesn't have parent

            var parentDatasetIdOrNull =
                await _db.SubDatasetTreeNodes.Where(node => node.Id == originalSubDatasetTreeNode.ParentId).Select(node => node.DatasetId).FirstOrDefaultAsync(cToken);
            if (parentDatasetIdOrNull is { } parentDatasetId)
                await AddSubDatasetToTreeAsync(duplicatedDataSet, parentDatasetId, cToken);
        }

        public async Task RemoveTreeNodesAssociatedDataSourceAsync(int dataSourceId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(dataSourceId, IdentifierType.Datasource, paramName: nameof(dataSourceId), callerName: nameof(RemoveTreeNodesAssociatedDataSourceAsync));

            // Selects nodes whose dataset belongs to the data source; nodes with no dataset are
            // compared as -1 rather than null.
            var treeNodesDeletable = await _db.SubDatasetTreeNodes.Where(s => (s.Dataset == null ? -1 : s.Dataset.DataSourceId) == dataSourceId).ToArrayAsync();

            // Children of nodes being deleted have ParentId cleared, which makes them roots
            // instead of leaving them pointing at deleted rows.
            await foreach (var node in _db.SubDatasetTreeNodes.Where(s => s.Parent != null && treeNodesDeletable.Contains(s.Parent)).AsAsyncEnumerable().WithCancellation(cToken))
            {
                node.ParentId = null;
            }

            // Marks every selected node for deletion in the same pending change set as the cleared
            // parent links.
            _db.RemoveRange(treeNodesDeletable);
        }
    }
