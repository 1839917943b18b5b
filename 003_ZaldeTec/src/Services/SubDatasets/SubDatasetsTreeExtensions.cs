using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.SubDatasets.Tree;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.SubDatasets
{
    public static class SubDatasetsTreeExtensions
    {
        #region Block Fetch methods

        /// <summary>
        /// Transforms nodes into a node tree with adjacency map.<br/>
        /// - TKey:<b>int?</b> - SubdatasetTreeNode:<b>Id</b><br/>
        /// - TValue:<b>SubDatasetTreeNode</b><br/>
        /// <br/>
        /// Parameters:<br/>
        /// <paramref name="nodes"/> - a collection of nodes to form a tree.<br/>
        /// </summary>
        /// <param name="nodes">a collection of nodes to form a tree</param>
        /// <returns>AdjacencyMapTree</returns>
        public static AdjacencyMapTree<int?, SubDatasetTreeNode> ToSubDatasetsTree(
            this IReadOnlyCollection<SubDatasetTreeNode> nodes)
        {
            ArgumentNullException.ThrowIfNull(nodes);

            // Nodes with a null ParentId become the root.
            return new AdjacencyMapTree<int?, SubDatasetTreeNode>(nodes, sds => sds.Id, sds => sds.ParentId);
        }

        /// <summary>
        /// Fetch nodes based on dataset id from database.<br/>
        /// Transforms collection into a node tree with adjacency map.<br/>
        /// - TKey:<b>int?</b> - SubdatasetTreeNode:<b>Id</b><br/>
        /// - TValue:<b>SubDatasetTreeNode</b><br/>
        /// <br/>
        /// Parameters:<br/>
        /// <paramref name="datasetId"/> - dataset identifier of required subdataset tree.<br/>
        /// </summary>
        /// <param name="dbNodes">set of SubdatasetTreeNode entities</param>
        /// <param name="datasetId">dataset identifier of required subdataset tree</param>
        /// <param name="cToken">CancellationToken</param>
        /// <returns>AdjacencyMapTree or default</returns>
        public static async Task<AdjacencyMapTree<int?, SubDatasetTreeNode>?> GetSubDatasetsTreeOrDefaultAsync(
            this DbSet<SubDatasetTreeNode> dbNodes, int datasetId, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dbNodes);
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId, IdentifierType.Dataset,
                nameof(datasetId), nameof(GetSubDatasetsTreeOrDefaultAsync));

            // The tree id comes from any node of this dataset; the whole tree sharing it is then
            // loaded.
            var treeId = await dbNodes
                .Where(node => node.DatasetId == datasetId).Select(node => node.TreeId)
                .FirstOrDefaultAsync(cToken);

            // No node for this dataset, so null is returned instead of a tree.
            if (treeId == default)
            {
                return default;
            }

            // Loads ancestors and siblings too, not just this dataset's subtree. The tree
            // constructor throws if none of them has a null parent id.
            return (await dbNodes
                .Where(node => node.TreeId == treeId)
                .ToListAsync(cToken))
                .ToSubDatasetsTree();
        }
        #endregion Block Fetch methods

        #region Block Check methods

        internal static Task<bool> CheckHasDatasetChildrenAsync(this DbSet<SubDatasetTreeNode> dbNodes,
            int datasetId, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dbNodes);
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId, IdentifierType.Dataset,
                nameof(datasetId), nameof(CheckHasDatasetChildrenAsync));

            // Only the direct parent is checked, and nodes without a dataset never count as
            // children.
            return dbNodes
                .Where(node => node.DatasetId != default)
                .AnyAsync(node => node.Parent!.DatasetId == datasetId, cToken);
        }

        /// <summary>
        /// Runs lazily as an iterator, so the null checks and the query fire only when enumeration
        /// starts. One result per input id, in input order, duplicates included.
        /// </summary>
        public static IEnumerable<bool> CheckHasDatasetChildren(this DbSet<SubDatasetTreeNode> dbNodes,
            IEnumerable<int> datasetIds)
        {
            ArgumentNullException.ThrowIfNull(dbNodes);
            ArgumentNullException.ThrowIfNull(datasetIds);

            // Ids of datasets that are the direct parent of some dataset-bearing node. datasetIds
            // is enumerated twice, here in the query and in the loop, so pass a materialized
            // collection.
            var nodesWithDataset = dbNodes
                .Where(node => node.DatasetId != default)
                .Select(node => node.Parent!.DatasetId)
                .Where(parentDatasetId => parentDatasetId != default)
                .Distinct()
                .Where(parentDatasetId => datasetIds.Contains(parentDatasetId!.Value))
                .Cast<int>();

            // The query runs once, here, and lookups then stay in memory.
            var set = nodesWithDataset.ToImmutableHashSet();

            foreach (var id in datasetIds)
            {
                yield return set.Contains(id);
            }
        }

        #endregion Block Check methods
    }
}
