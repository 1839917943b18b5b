/*
 * Node of a dataset tree grouped by TreeId; a null ParentId means the node has no parent, and
 * DatasetId may be null.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Database.Entities;

public sealed class SubDatasetTreeNode : IEntity<int>
{
#nullable disable
    public int Id { get; set; }
    public int TreeId { get; set; }
    public int? ParentId { get; set; }
    public SubDatasetTreeNode? Parent { get; set; }
    public int? DatasetId { get; set; }
    public DataSet Dataset { get; set; }
}
