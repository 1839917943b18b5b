using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

public class QueryFilterGroup
{
	public QueryFilterGroup()
	{
	}

	public QueryFilterGroup(DataFilterGroup dataFilterGroup)
	{
		// Drops deleted filters and range (between) filters with null or empty Values. Other
		// filters without values are kept.
		QueryFilters = dataFilterGroup.DataFilters
			.Where(w => w.Properties.IsDeleted != true
 					 && !(w.Properties.FilterType is FilterType.between && (w.Properties.Values == null || w.Properties.Values.Count == 0)))
			.Select(s => new QueryFilterItem(s))
			.ToList();

		JoinType = dataFilterGroup.JoinType;
	}

	public List<QueryFilterItem> QueryFilters { get; set; }
	
	public JoinType? JoinType { get; set; }
}
