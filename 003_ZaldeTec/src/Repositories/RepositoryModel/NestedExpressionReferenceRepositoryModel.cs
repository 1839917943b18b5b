/*
 * Repository record linking a parent and a child Expression by id; either navigation property may
 * stay null when only ids are set.
 */
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record NestedExpressionReferenceRepositoryModel : IRepositoryModel<int>
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public Expression? Parent { get; set; }
        public int ChildId { get; set; }
        public Expression? Child { get; set; }
    }
}
