/*
 * Holds one relation between two dimension filters as a mutable int-keyed record. The relation is
 * given by the ids of its left and right filters and a JoinType value.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DimensionFilterRelationRepositoryModel : IRepositoryModel<int>
{
    /// <summary>
    /// Chains to the id-less constructor first, so the two filter ids and the join type are set
    /// before Id is assigned.
    /// </summary>
    public DimensionFilterRelationRepositoryModel(int id, int leftFilterId, int rightFilterId, JoinType joinType) : this(leftFilterId, rightFilterId, joinType)
    {
        Id = id;
    }

    /// <summary>
    /// Leaves Id at its default of 0, so a key has to be assigned afterwards when one is needed.
    /// </summary>
    public DimensionFilterRelationRepositoryModel(int leftFilterId, int rightFilterId, JoinType joinType)
    {
        RightFilterId = rightFilterId;
        LeftFilterId = leftFilterId;
        JoinType = joinType;
    }

    #region Fields

    public int Id { get; set; }

    public int LeftFilterId { get; set; }

    public int RightFilterId { get; set; }

    public JoinType JoinType { get; set; }

    #endregion
}
