using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

/// <summary>
/// One filter of a filter group as the query constructors apply it: a field, its filter type and
/// values, and how it joins the previous filter. A SubQuery filter (an SQL filter) reads its
/// values from a sub-query instead of a value list.
/// </summary>
public class QueryFilterItem
{
	public QueryFilterItem()
	{
	}

	/// <summary>
	/// A filter of a dashboard item's filter group; it filters as an expression.
	/// </summary>
	public QueryFilterItem(DataConfigItem dataFilter)
	{
		FieldId = dataFilter.Properties.Id;
		FilterType = dataFilter.Properties.FilterType;
		Values = dataFilter.Properties.Values;
		Join = dataFilter.Properties.Join;
		FilterBehaviour = FilterBehaviour.Expression;
	}

	/// <summary>
	/// Id of the filtered data set field (or of the SQL filter).
	/// </summary>
	public int FieldId { get; set; }

	public FilterType? FilterType { get; set; }

	public List<string> Values { get; set; }

	/// <summary>
	/// How this filter joins the filters before it (AND/OR); null for none.
	/// </summary>
	public JoinType? Join { get; set; }

	public FilterBehaviour FilterBehaviour { get; set; }

	/// <summary>
	/// Alias of the column the sub-query selects (SubQuery filters).
	/// </summary>
	public string SubQueryAlias { get; set; }

	/// <summary>
	/// FROM part of the sub-query (SubQuery filters).
	/// </summary>
	public string SubQueryFromPart { get; set; }
}
