/*
 * Joins a parent Expression to a child Expression, keeping both the id of each side and a
 * reference to the object itself.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Repositories.RepositoryModel;



public sealed record NestedExpressionReferenceRepositoryModel: IRepositoryModel<int>
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public Expression Parent { get; set; }
    public int ChildId { get; set; }
    public Expression Child { get; set; }
}
