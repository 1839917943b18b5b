/*
 * Groups a list of filter models under one join type, which defaults to Or; the list and the join
 * type can both be replaced through their setters.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.ServiceModel;

public sealed record FilterGroupServiceModel
{
    private JoinType _joinType;
    private List<FilterServiceModel> _filterList;

    public FilterGroupServiceModel(List<FilterServiceModel> filterList)
    {
        FilterList = filterList;
        JoinType = JoinType.Or;
    }

    public JoinType JoinType
    {
        get => _joinType;
        set => _joinType = value;
    }
    public List<FilterServiceModel> FilterList
    {
        get => _filterList;
        set => _filterList = value;
    }
}
