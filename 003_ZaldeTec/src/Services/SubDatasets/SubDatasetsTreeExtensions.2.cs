/*
 * Loads sub-dataset tree nodes through Entity Framework and builds AdjacencyMapTree instances
 * keyed by Id and ParentId. The loader finds the tree that holds a dataset and reads all of that
 * tree's nodes, while the checks report whether datasets have child datasets.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services.SubDatasets.Tree;
using System.Collections.Immutable;

namespace ZaldeTec.Services.SubDatasets;

public static class SubDatasetsTreeExtensions
{
    /// <summary>
    /// The tree constructor throws ArgumentException if no node has a null ParentId.
    /// </summary>
    public static AdjacencyMapTree<int?, SubDatasetTreeNode> ToSubDatasetsTree(this IReadOnlyCollection<SubDatasetTreeNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);

        return new AdjacencyMapTree<int?, SubDatasetTreeNode>(nodes, sds => sds.Id, sds => sds.ParentId);
    }

    public static async Task<AdjacencyMapTree<int?, SubDatasetTreeNode>?> GetSubDatasetsTreeOrDefaultAsync(
        this DbSet<SubDatasetTreeNode> dbNodes,
        int datasetId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dbNodes);

        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId);

        // Projecting to int? makes FirstOrDefaultAsync yield null rather than 0 when no node
        // belongs to the dataset.
        int? treeId = await dbNodes
            .Where(node => node.DatasetId == datasetId)
            .Select(node => (int?)node.TreeId)
            .FirstOrDefaultAsync(cToken);

        // A second query loads every node that shares this TreeId, not only the dataset's own
        // node.
        return treeId is null
            ? null
            : (await dbNodes
                .Where(node => node.TreeId == treeId)
                .ToListAsync(cToken))
            .ToSubDatasetsTree();
    }

    internal static Task<bool> CheckHasDatasetChildrenAsync(
        this DbSet<SubDatasetTreeNode> dbNodes,
        int datasetId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dbNodes);

        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(datasetId);

        // True when some node carrying a dataset has a parent whose DatasetId equals datasetId.
        return dbNodes
            .Where(node => node.DatasetId != null)
            .AnyAsync(node => node.Parent.DatasetId == datasetId, cToken);
    }

    public static IEnumerable<bool> CheckHasDatasetChildren(
        this DbSet<SubDatasetTreeNode> dbNodes,
        IEnumerable<int> datasetIds)
    {
        ArgumentNullException.ThrowIfNull(dbNodes);
        ArgumentNullException.ThrowIfNull(datasetIds);

        var parentIds = dbNodes
            .Where(node => node.DatasetId != null)
            .Select(node => node.Parent.DatasetId)
            .Where(parentDatasetId => parentDatasetId != null)
            .Distinct()
            .Where(parentDatasetId => datasetIds.Contains(parentDatasetId!.Value))
            .Cast<int>()
            .ToImmutableHashSet();

        // Yields one result per input id, in input order. For example, ids [4, 9] where only 4 is
        // a parent give true, false. Because this is an iterator, the argument checks and the
        // query run only on first enumeration.
        foreach (int datasetId in datasetIds)
        {
            yield return parentIds.Contains(datasetId);
        }
    }
}
