/*
 * Pairs a repository-level dimension filter model with the join type that links it to neighbouring
 * filters; FilterGroupServiceModel holds a list of these records.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.ServiceModel;

public sealed record FilterServiceModel
{
    private JoinType _joinType;
    private DimensionFiltersRepositoryModel _dimensionFilters;

    public FilterServiceModel(DimensionFiltersRepositoryModel dimensionFilters, JoinType joinType = JoinType.Or)
    {
        DimensionFilters = dimensionFilters;
        JoinType = joinType;
    }

    public JoinType JoinType
    {
        get => _joinType;
        set => _joinType = value;
    }
    public DimensionFiltersRepositoryModel DimensionFilters
    {
        get => _dimensionFilters;
        set => _dimensionFilters = value;
    }
}
