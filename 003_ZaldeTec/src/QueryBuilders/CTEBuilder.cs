/*
 * Extends the query builder with formula-related state: a map of select arguments keyed by uid, a
 * list of formula items, a CTE alias, a sort weight and optional overrides for group-by ids and
 * filter groups. The copy constructor takes over every clause, option, parameter, CTE and select
 * element of an existing builder. The three Get methods return the override when it is set and
 * otherwise read from the first formula item.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Database.Models.DashboardItem;
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryBuilders;

public sealed class CTEBuilder : QueryBuilder
{
	public Dictionary<ulong, string> UidSelectArguments { get; set; } = [];

	public bool ContainsUid(ulong uid) => UidSelectArguments.ContainsKey(uid);

	public List<FormulaItem> FormulaItemList { get; set; } = [];

	/// <summary>
	/// An empty FormulaItemList makes All return true, so an empty list means the main query is
	/// ignored.
	/// </summary>
	public bool IgnoreMainQuery() => FormulaItemList.All(a => a.IgnoreMainQuery);

	/// <exception cref="ArgumentNullException"></exception>
	public CTEBuilder(QueryBuilder source, IDatabaseQueryHandler dbHandler)
		: base(dbHandler)
	{
		ArgumentNullException.ThrowIfNull(source);
		Comment = source.Comment;
		// Fields are assigned directly because the OuterQuery setter would clear all the other
		// parts. The getters also normalise values: a source with only a FROM part yields "*" as
		// SelectPart.
		_outerQuery = source.OuterQuery;
		_selectPart = source.SelectPart;
		_fromPart = source.FromPart;
		_wherePart = source.WherePart;
		_groupByPart = source.GroupByPart;
		_havingPart = source.HavingPart;
		_orderByPart = source.OrderByPart;
		_limitPart = source.LimitPart;
		Options = source.Options;
		QueryParameters.AddRange(source.QueryParameters);
		// Each CTE goes through AddCte on a clone. This throws if the handler does not support
		// CTEs or if the dialects differ, and nested CTEs are moved to the top level.
		foreach (KeyValuePair<string, ReadOnlyQuery> kvp in source.CTEs)
			AddCte(kvp.Key, kvp.Value.ToQueryBuilder());
		foreach (KeyValuePair<string, string> kvp in source.SelectElements)
			_selectElements.Add(kvp.Key, kvp.Value);
	}

	public CTEBuilder(IDatabaseSource dbHandler) : base(dbHandler)
	{
	}

	public CTEBuilder(IDatabaseSource dbHandler, string query) : base(dbHandler, query)
	{
	}

	public CTEBuilder(IDatabaseQueryHandler dbHandler) : base(dbHandler)
	{
	}

	public CTEBuilder(IDatabaseQueryHandler dbHandler, string query) : base(dbHandler, query)
	{
	}

	public string CteAlias { get; set; }

	public Dictionary<int, string> GroupByIdArrayCTE { private get; set; }

	public List<DataFilterGroup> DataFilterGroupsCTE { private get; set; }

	public List<DataFilterGroup> RlsDataFilterGroupsCTE { private get; set; }

	public SortWeight SortWeight { get; set; }

	/// <summary>
	/// With no override set and an empty FormulaItemList, First throws InvalidOperationException;
	/// the same holds for the two methods below.
	/// </summary>
	public Dictionary<int, string> GetGroupByIdArray() =>
		GroupByIdArrayCTE ?? FormulaItemList.First().GroupByIdArray ?? [];

	public List<DataFilterGroup> GetDataFilterGroups() =>
		DataFilterGroupsCTE ?? FormulaItemList.First().DataFilterGroups;

	public List<DataFilterGroup> GetRlsDataFilterGroups() =>
		RlsDataFilterGroupsCTE ?? FormulaItemList.First().RlsDataFilterGroups;
}
