/*
 * Record that links two dimension filters by Id through a join type, and can be built with or
 * without its own Id.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DimensionFilterRelationRepositoryModel : IEntity<int>
{
    public DimensionFilterRelationRepositoryModel(int id, int rightFilterId, int leftFilterId, JoinType joinType) :
        this(rightFilterId, leftFilterId, joinType)
    {
        Id = id;
    }

    /// <summary>
    /// Takes the right filter Id before the left one, which is the reverse of the property order.
    /// For example, new(7, 3, joinType) sets RightFilterId to 7 and LeftFilterId to 3, and Id stays
    /// 0.
    /// </summary>
    public DimensionFilterRelationRepositoryModel(int rightFilterId, int leftFilterId, JoinType joinType)
    {
        RightFilterId = rightFilterId;
        LeftFilterId = leftFilterId;
        JoinType = joinType;
    }

    public int Id { get; set; }
    public int LeftFilterId { get; set; }
    public int RightFilterId { get; set; }
    public JoinType JoinType { get; set; }
}
