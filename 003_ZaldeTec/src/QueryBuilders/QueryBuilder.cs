/*
 * Builds a SQL SELECT statement from separately stored clauses, or from a raw outer-query string,
 * together with named CTEs, an options suffix and a comment. It renders the text through ToString,
 * using the handler for quoting, CTE syntax, subqueries and limit syntax. Select elements take
 * precedence over the stored select part, and a non-empty select part takes precedence over the
 * raw outer query; setting one clears the other. AddCte clones incoming queries, moves their
 * nested CTEs to the top level and strips ordering and options. AddLimitOffset may first wrap the
 * current query in a CTE or subquery. ReadOnlyQuery exposes a builder without setters and hands
 * out clones through ToQueryBuilder.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldeTec.QueryBuilders;

public class QueryBuilder : IReadOnlyQuery
{
	/// <summary>
	/// The full text is re-rendered on every access.
	/// </summary>
	public string StringRepresentation => ToString();
	public IQueryPartsHandler DbHandler { get; }
	protected string _outerQuery;
	/// <summary>
	/// Keyed by alias. TryAdd in AddCte means the first CTE stored under an alias wins.
	/// </summary>
	private readonly Dictionary<string, QueryBuilder> _ctes = new();
	/// <summary>
	/// The key is the alias, or the bare expression when no alias was given. The value is the
	/// expression, or null when the key is emitted verbatim.
	/// </summary>
	protected readonly Dictionary<string, string> _selectElements = new();
	protected string _selectPart;
	protected string _fromPart;
	protected string _wherePart;
	protected string _groupByPart;
	protected string _havingPart;
	protected string _orderByPart;
	protected string? _limitPart;
	public string Comment { get; set; } = string.Empty;
	public string QueryDimensionAlias { get; set; } = string.Empty;
	public string Options { get; set; } = string.Empty;
	public string FromPart
	{
		get => _fromPart ?? string.Empty;
		// Setters strip a leading keyword, so "  FROM t" is stored as "t"; getters turn null into
		// an empty string.
		set => _fromPart = RemoveSqlKeyword(value, "FROM");
	}
	public string WherePart
	{
		get => _wherePart ?? string.Empty;
		set => _wherePart = RemoveSqlKeyword(value, "WHERE");
	}
	public string GroupByPart
	{
		get => _groupByPart ?? string.Empty;
		set => _groupByPart = RemoveSqlKeyword(value, "GROUP BY");
	}
	public string HavingPart
	{
		get => _havingPart ?? string.Empty;
		set => _havingPart = RemoveSqlKeyword(value, "HAVING");
	}
	public string OrderByPart
	{
		get => _orderByPart ?? string.Empty;
		set => _orderByPart = RemoveSqlKeyword(value, "ORDER BY");
	}
	public string LimitPart => _limitPart ?? string.Empty;
	/// <summary>
	/// A new dictionary is built on each access. Its wrappers point at the stored builders rather
	/// than at copies.
	/// </summary>
	public ReadOnlyDictionary<string, ReadOnlyQuery> CTEs =>
		new(_ctes.ToDictionary(
			kvp => kvp.Key,
			kvp => new ReadOnlyQuery(kvp.Value)));

	public ReadOnlyDictionary<string, string> SelectElements => new(_selectElements);
	public List<QueryParameter> QueryParameters { get; init; } = [];

	/// <summary>
	/// DbHandler stays null here.
	/// </summary>
	protected QueryBuilder() { }

	public QueryBuilder(IQueryPartsHandler dbHandler)
	{
		DbHandler = dbHandler;
	}

	public QueryBuilder(IQueryPartsHandler dbHandler, string query) : this(dbHandler)
	{
		OuterQuery = query;
	}

	/// <summary>
	/// Wraps the builder by reference without cloning.
	/// </summary>
	public static implicit operator ReadOnlyQuery(QueryBuilder query) => new(query);

	public void AddCte(string alias, string query)
	{
		// The raw text gets this builder's handler, so the dialect check in the other overload
		// passes.
		AddCte(alias, new QueryBuilder(DbHandler, query));
	}

	public void AddCte(string alias, ReadOnlyQuery cte)
	{
		if (DbHandler.DoNotUseCtes)
			throw new QueryConstructionException(DbHandler.DbmsName + " does not support CTE.");
		// Avoid CTEs of different dialects
		QueryBuilder clone = cte.ToQueryBuilder();
		if (DbHandler.Type != clone.DbHandler.Type)
			throw new QueryConstructionException($"Incompatible query builder type: {clone.DbHandler.DbmsName}. {DbHandler.DbmsName} is expected.");
		// Nested CTEs are hoisted before the outer alias is added. Adding A, which contains B,
		// stores B and then A, so A can refer to B.
		if (clone._ctes.Any())
		{
			AddCtesFrom(clone);
			clone.ClearCtes();
		}

		// ORDER BY is kept only when a limit exists, because only then does the ordering decide
		// which rows survive.
		if (string.IsNullOrEmpty(clone._limitPart))
			clone.OrderByPart = string.Empty;
		clone.Options = string.Empty;

		_ctes.TryAdd(alias, clone);
	}

	public void AddCtesFrom(IReadOnlyQuery query)
	{
		// Each CTE passes through AddCte, so the dialect check, hoisting and stripping all apply.
		foreach (string alias in query.CTEs.Keys)
			AddCte(alias, query.CTEs[alias]);
	}

	public void RemoveCte(string alias)
	{
		_ctes.Remove(alias);
	}

	public void ClearCtes()
	{
		_ctes.Clear();
	}

	public void AddSelectElements(Dictionary<string, string> elements)
	{
		// Clearing the raw query and the select part lets the element list drive SELECT.
		// Dictionary.Add throws on a duplicate alias.
		_outerQuery = null;
		_selectPart = null;
		foreach (string key in elements.Keys)
			_selectElements.Add(key, elements[key]);
	}

	public void AddSelectElement(string expression, string? alias = null)
	{
		_outerQuery = null;
		_selectPart = null;
		// AddSelectElement("SUM(x)", "total") renders as SUM(x) AS followed by the quoted total.
		// Without an alias, "SUM(x)" is emitted verbatim.
		_selectElements.Add(alias ?? expression, alias == null ? null : expression);
	}

	public void RemoveSelectElement(string alias)
	{
		_selectElements.Remove(alias);
	}

	public void ClearSelectElements()
	{
		_selectElements.Clear();
	}

	/// <summary>
	/// CTEs, Options, Comment and QueryParameters survive.
	/// </summary>
	public void ClearOuterQuery()
	{
		_outerQuery = null;
		_selectElements.Clear();
		_selectPart = null;
		_fromPart = null;
		_wherePart = null;
		_groupByPart = null;
		_havingPart = null;
		_orderByPart = null;
		_limitPart = null;
	}

	/// <summary>
	/// If <c>wrapQuery</c> is <c>true</c>, then the query and options are stored as separate outer query part
	/// (see <see cref="OuterQuery" />) which will later be appended after this limit part. E.g. see <c>ClickHouse</c> limit construction logic.
	/// </summary>
	/// <exception cref="QueryConstructionException"></exception>
	public QueryBuilder AddLimitOffset(int? limit, int? offset = null, bool wrapQuery = false, bool doNotUseCte = false)
	{
		// Returns unchanged when neither value is positive, for example limit 0 with offset null.
		if ((limit == null || limit <= 0) && (offset == null || offset <= 0))
			return this;
		// Wrapping happens when it is requested or the dialect requires it. It also happens when a
		// raw outer query is in use, since clauses cannot be added to raw text, or when a limit
		// already exists, so the new limit applies to the limited result.
		if (wrapQuery
		    || DbHandler.AlwaysWrapQueriesWhenLimitPartIsAdded
		    || !string.IsNullOrEmpty(_outerQuery)
		    || !string.IsNullOrEmpty(_limitPart))
		{
			string? orderBy = null;
			if (doNotUseCte || DbHandler.DoNotUseCtes)
			{
				// The subquery path embeds the rendered text in FROM, so it cannot carry a WITH
				// list.
				if (CTEs.Count > 0)
					throw new QueryConstructionException("Query contains CTE!");
				Options = string.Empty;
				// The inner ORDER BY is moved outward unless an inner limit depends on it.
				if (string.IsNullOrEmpty(_limitPart))
				{
					orderBy = OrderByPart;
					OrderByPart = string.Empty;
				}

				string originalQuery = ToString();
				ClearOuterQuery();

				FromPart = DbHandler.ExpressionBuilder.SubQuery(originalQuery, NamingHelper.GetSubqueryAlias(originalQuery, "Subquery"));
			}
			else
			{
				QueryBuilder clone = Clone();
				clone.ClearCtes();
				// The clone has no CTEs of its own; the existing CTEs stay on this builder as
				// siblings that the new CTE can reference.
				string alias = NamingHelper.GetCteAlias(clone.ToString(), "CTE");

				if (string.IsNullOrEmpty(clone._limitPart))
					orderBy = OrderByPart;
				AddCte(alias, clone);

				ClearOuterQuery();

				// With only FROM set, SelectPart yields "*", so the outer query becomes SELECT *
				// from the CTE.
				FromPart = DbHandler.QuoteIdentifier(alias);
			}

			if (orderBy != null)
				OrderByPart = orderBy;
		}

		// The handler receives this builder and may read its parts.
		string limitOffsetPart = DbHandler.ConstructLimitOffsetPart(limit, offset, this);
		if (limitOffsetPart.StartsWith("WHERE"))
			// ClickHouse sampling "clause"
			WherePart = limitOffsetPart;
		else
			_limitPart = limitOffsetPart;

		return this;
	}

	/// <summary>
	/// Final query without options part and comment, so it can be used as a subquery/CTE.
	/// </summary>
	public string OuterQuery
	{
		get
		{
			// Clauses are appended in a fixed order, each on a new line and only if set. For
			// example, select "a", from "t" and where "a > 1" give "SELECT a\nFROM t\nWHERE a >
			// 1".
			if (!string.IsNullOrEmpty(SelectPart))
			{
				StringBuilder queryBuilder = new("SELECT " + SelectPart);

				// The FROM and following clauses of a SELECT query are optional. For example, the SELECT query below
				// simply evaluates the set of constant expressions. If the query doesn't contain a FROM clause, only
				// "SELECT" (without alias), "JOIN" and "UNION" parts are supported, others are ignored.
				// Source: https://www.sqlite.org/lang_select.html#simpleselect
				if (!string.IsNullOrEmpty(_fromPart))
					queryBuilder.Append($"\nFROM {FromPart}");

				if (!string.IsNullOrEmpty(_wherePart))
					queryBuilder.Append($"\nWHERE {WherePart}");

				if (!string.IsNullOrEmpty(_groupByPart))
					queryBuilder.Append($"\nGROUP BY {GroupByPart}");

				if (!string.IsNullOrEmpty(_havingPart))
					queryBuilder.Append($"\nHAVING {HavingPart}");

				if (!string.IsNullOrEmpty(_orderByPart))
					queryBuilder.Append($"\nORDER BY {OrderByPart}");

				if (!string.IsNullOrEmpty(_limitPart))
					queryBuilder.Append($"\n{LimitPart}");

				return queryBuilder.ToString();
			}

			return _outerQuery ?? string.Empty;
		}
		set
		{
			// Every part is cleared first, so any later select part or element replaces this raw
			// text.
			ClearOuterQuery();
			_outerQuery = value;
		}
	}

	public string SelectPart
	{
		get
		{
			if (_selectElements.Any())
			{
				List<string> procSelect = [];
				foreach (KeyValuePair<string, string> kvp in _selectElements)
				{
					string uniqueAlias = kvp.Key;
					string expression = kvp.Value;
					procSelect.Add(expression == null ? uniqueAlias : $"{expression} AS {DbHandler.QuoteIdentifier(uniqueAlias)}");
				}

				return string.Join(", ", procSelect);
			}

			// "*" is used only when a FROM part exists; with neither part set the result is empty.
			return string.IsNullOrEmpty(_selectPart) && !string.IsNullOrEmpty(_fromPart)
				? "*"
				: _selectPart ?? string.Empty;
		}
		set
		{
			// A null or empty value leaves the element list and raw query untouched.
			if (!string.IsNullOrEmpty(value))
			{
				_outerQuery = null;
				_selectElements.Clear();
				_selectPart = RemoveSqlKeyword(value, "SELECT");
			}
			else
				_selectPart = value;
		}
	}

	public override string ToString()
	{
		StringBuilder queryBuilder = new();
		// Hive handlers get the comment after the query; all others get it before.
		if (!string.IsNullOrEmpty(Comment) && DbHandler is not ApacheHiveDataHandler
			and not ApacheHiveDataHandler.OdbcHandler)
			queryBuilder.Append(WrapComment(Comment)).Append("\n\n");

		if (_ctes.Any())
			queryBuilder.Append("WITH " +
								$"{string.Join(",\n", _ctes.Select(cte => DbHandler.ExpressionBuilder.Cte(cte.Key, cte.Value.ToString())))}" +
								$"\n");

		queryBuilder.Append(OuterQuery);

		if (!string.IsNullOrEmpty(Options))
			queryBuilder.Append('\n').Append(Options);

		if (!string.IsNullOrEmpty(Comment) && DbHandler is ApacheHiveDataHandler or ApacheHiveDataHandler.OdbcHandler)
			queryBuilder
				.Append("\n\n")
				.Append(WrapComment(Comment))
				.Append("\n");

		return queryBuilder.ToString();
	}

	/// <summary>
	/// A comment or options alone make the query non-empty.
	/// </summary>
	public bool IsEmpty() => string.IsNullOrEmpty(StringRepresentation);

	public QueryBuilder Clone()
	{
		// CTEs are cloned recursively. The parameter list is new but holds the same entries.
		// QueryDimensionAlias is not copied.
		QueryBuilder clone = new(DbHandler) { Comment = Comment, _outerQuery = _outerQuery, _selectPart = _selectPart, _fromPart = _fromPart, _wherePart = _wherePart, _groupByPart = _groupByPart, _havingPart = _havingPart, _orderByPart = _orderByPart, _limitPart = _limitPart, Options = Options };
		foreach (KeyValuePair<string, QueryBuilder> kvp in _ctes)
			clone._ctes.Add(kvp.Key, kvp.Value.Clone());
		foreach (KeyValuePair<string, string> kvp in _selectElements)
			clone._selectElements.Add(kvp.Key, kvp.Value);
		clone.QueryParameters.AddRange(QueryParameters);
		return clone;
	}

	private static string RemoveSqlKeyword(string clause, string keyword)
	{
		if (string.IsNullOrEmpty(clause))
			return clause;
		clause = clause.TrimStart();
		// The lookbehind requires the keyword at the start, followed by whitespace, matched
		// case-insensitively. "  where  x=1" becomes "x=1", while "WHEREVER" only loses its
		// leading spaces.
		Match match = new Regex("(?<=^" + keyword + @"\s+)\S.*", RegexOptions.Singleline | RegexOptions.IgnoreCase).Match(clause);
		return !match.Success ? clause : match.Value;
	}

	private static string WrapComment(string comment)
	{
		comment = comment.Replace("/*", "").Replace("*/", "");
		return comment.Contains('\n') ? "/*\n" + comment + "\n*/" : "-- " + comment;
	}
}

/// <summary>
/// Reads reflect later changes to the wrapped builder, whereas ToQueryBuilder returns an
/// independent clone.
/// </summary>
public sealed class ReadOnlyQuery : IReadOnlyQuery
{
	private readonly QueryBuilder _query;
	public string StringRepresentation => _query.StringRepresentation;

	public QueryBuilder ToQueryBuilder() => _query.Clone();

	public override string ToString() => _query.ToString();
	public string Comment => _query.Comment;
	public ReadOnlyDictionary<string, ReadOnlyQuery> CTEs => _query.CTEs;
	public ReadOnlyDictionary<string, string> SelectElements => _query.SelectElements;
	public string OuterQuery => _query.OuterQuery;
	public string SelectPart => _query.SelectPart;
	public string FromPart => _query.FromPart;
	public string WherePart => _query.WherePart;
	public string GroupByPart => _query.GroupByPart;
	public string HavingPart => _query.HavingPart;
	public string OrderByPart => _query.OrderByPart;
	public string LimitPart => _query.LimitPart;
	public string Options => _query.Options;
	public List<QueryParameter> QueryParameters => _query.QueryParameters;

	public ReadOnlyQuery(QueryBuilder query)
	{
		_query = query;
	}
}
