/*
 * Assembles an SQL statement from optional common table expressions, an outer query and trailing
 * options. The outer query is either raw text or built from separate SELECT, FROM, WHERE, GROUP
 * BY, HAVING, ORDER BY and limit parts. Select elements, when present, override the select text,
 * and setting raw text wipes the parts and vice versa. ToString renders each CTE through the
 * database handler's CreateCte, joins them after WITH, then appends the outer query and options.
 * CTEs are stored as cloned builders, so later changes to a builder passed in do not reach this
 * one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.Helpers;

public class QueryBuilder
{
    public string StringRepresentation => ToString();
    public IDatabaseSource DbHandler { get; }

    /// <summary>
    /// Keyed by alias; Dictionary.Add makes a duplicate alias throw ArgumentException in AddCte,
    /// AddCtesFrom and Clone.
    /// </summary>
    private readonly Dictionary<string, QueryBuilder> _ctes = new();
    /// <summary>
    /// Maps alias to expression; an element added without an alias uses its expression as the key,
    /// which SelectPart renders without AS.
    /// </summary>
    private readonly Dictionary<string, string> _selectElements = new();

    /// <summary>
    /// Returns a copy, so edits to it do not change the builder.
    /// </summary>
    public Dictionary<string, string> SelectElements => new(_selectElements);

    public void AddCte(string alias, string query)
    {
        // Raw SQL becomes a builder whose OuterQuery is that text, with all parts cleared.
        AddCte(alias, new QueryBuilder(DbHandler, query));
    }

    public void AddCte(string alias, QueryBuilder query)
    {
        var clonedQuery = query.Clone();

        // Nested CTEs are hoisted into this builder's list and removed from the copy, so the
        // rendered statement has a single WITH clause.
        if (clonedQuery._ctes.Any())
        {
            AddCtesFrom(clonedQuery);
            clonedQuery.ClearCtes();
        }

        // ORDER BY is dropped unless a limit accompanies it; with a limit it is kept because it
        // decides which rows the limit takes.
        if (string.IsNullOrEmpty(clonedQuery._limitPart))
            clonedQuery.OrderByPart = null;

        // Options are rendered only after a whole statement, so the copy's options are dropped.
        clonedQuery.Options = null;

        _ctes.Add(alias, clonedQuery);
    }

    public void AddCtesFrom(QueryBuilder other)
    {
        foreach (var cte in other._ctes)
            _ctes.Add(cte.Key, cte.Value.Clone());
    }

    public QueryBuilder GetCte(string alias)
    {
        return _ctes[alias];
    }

    public void RemoveCte(string alias)
    {
        _ctes.Remove(alias);
    }

    public void ClearCtes()
    {
        _ctes.Clear();
    }

    public List<string> CteNames => _ctes.Keys.ToList();

    public void AddSelectElements(Dictionary<string, string> elements)
    {
        foreach (var element in elements)
            AddSelectElement(element.Value, element.Key);
    }

    public void AddSelectElement(string expression, string? alias = null)
    {
        if (string.IsNullOrEmpty(alias)) alias = expression;

        // Nulls the plain select text, so once all elements are later removed, SelectPart yields
        // null and OuterQuery falls back to the raw text.
        _selectPart = null;

        _selectElements.Add(alias, expression);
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
    /// Also nulls _selectPart instead of restoring its "*" default, so after this call OuterQuery
    /// returns null until SelectPart, a select element or raw text is set.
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

    private string? _outerQuery;

    public string? OuterQuery
    {
        get
        {
            // The parts win over raw text whenever select text or elements exist, and each later
            // clause is added only when non-empty. Example: a new builder with FromPart "t" and
            // WherePart "a > 1" gives "SELECT *", "FROM t" and "WHERE a > 1" on three lines, since
            // _selectPart starts as "*".
            if (!string.IsNullOrEmpty(SelectPart))
            {
                var query = new StringBuilder("SELECT " + SelectPart);

                if (!string.IsNullOrEmpty(_fromPart))
                    query.Append($"\nFROM {FromPart}");

                if (!string.IsNullOrEmpty(_wherePart))
                    query.Append($"\nWHERE {WherePart}");

                if (!string.IsNullOrEmpty(_groupByPart))
                    query.Append($"\nGROUP BY {GroupByPart}");

                if (!string.IsNullOrEmpty(_havingPart))
                    query.Append($"\nHAVING {HavingPart}");

                if (!string.IsNullOrEmpty(_orderByPart))
                    query.Append($"\nORDER BY {OrderByPart}");

                if (!string.IsNullOrEmpty(_limitPart))
                    query.Append($"\n{LimitPart}");

                return query.ToString();
            }
            else
            {
                // Raw text from the setter or the string constructor; the setter nulled
                // _selectPart, which is what sends control to this branch.
                return _outerQuery;
            }
        }
        set
        {
            // Clears every part first, so assigning raw text discards any structured query built
            // so far.
            ClearOuterQuery();
            _outerQuery = value;
        }
    }

    /// <summary>
    /// Defaults to "*" so that setting only FromPart and other clauses still yields a complete
    /// SELECT.
    /// </summary>
    private string? _selectPart = "*";

    public string? SelectPart
    {
        get
        {
            if (_selectElements.Any())
            {
                var expressions = new List<string>();

                // Example: elements {"total": "SUM(x)", "id": "id"} render as SUM(x) AS followed
                // by the handler-quoted total, then ", id".
                foreach (var (alias, expression) in _selectElements)
                    expressions.Add(alias == expression ? expression : $"{expression} AS {DbHandler.QuoteIdentifier(alias)}");

                return string.Join(", ", expressions);
            }

            return _selectPart;
        }
        set
        {
            // Non-empty text switches to structured mode by dropping raw text and elements; null
            // or empty is stored as is, which makes OuterQuery return the raw text instead.
            if (!string.IsNullOrEmpty(value))
            {
                _outerQuery = null;
                _selectElements.Clear();
                _selectPart = RemoveSqlKeyword(value, "SELECT");
            }
            else
            {
                _selectPart = value;
            }
        }
    }

    private string? _fromPart;

    public string? FromPart
    {
        get => _fromPart;
        // A leading FROM keyword in the assigned text is stripped; the other clause setters do the
        // same with their own keywords.
        set => _fromPart = RemoveSqlKeyword(value, "FROM");
    }

    private string? _wherePart;

    public string? WherePart
    {
        get => _wherePart;
        set => _wherePart = RemoveSqlKeyword(value, "WHERE");
    }

    private string? _groupByPart;

    public string? GroupByPart
    {
        get => _groupByPart;
        set => _groupByPart = RemoveSqlKeyword(value, "GROUP BY");
    }

    private string? _havingPart;

    public string? HavingPart
    {
        get => _havingPart;
        set => _havingPart = RemoveSqlKeyword(value, "HAVING");
    }

    private string? _orderByPart;

    public string? OrderByPart
    {
        get => _orderByPart;
        set => _orderByPart = RemoveSqlKeyword(value, "ORDER BY");
    }

    private string? _limitPart;

    public string? LimitPart
    {
        get => _limitPart;
        // Stored and rendered verbatim on its own line, with no keyword stripping.
        set => _limitPart = value;
    }

    /// <summary>
    /// Appended on a new line after the whole statement, CTEs included.
    /// </summary>
    public string? Options { get; set; }

    public QueryBuilder(IDatabaseSource dbHandler)
    {
        DbHandler = dbHandler;
    }

    public QueryBuilder(IDatabaseSource dbHandler, string query)
        : this(dbHandler)
    {
        OuterQuery = query;
    }

    public override string ToString()
    {
        var cte = string.Empty;
        // Each CTE renders its own full text recursively, the handler wraps it with its alias, and
        // the entries are joined with a comma and a newline.
        if (_ctes.Any())
            cte = "WITH " + string.Join(",\n", _ctes.Select(cte => DbHandler.CreateCte(cte.Key, cte.Value.ToString()))) + "\n";

        var option = !string.IsNullOrEmpty(Options) ? "\n" + Options : string.Empty;

        return cte + OuterQuery + option;
    }

    public QueryBuilder Clone()
    {
        // Copies every part and the options, deep-clones each CTE builder and copies the select
        // elements, so the clone shares only DbHandler with this builder.
        var clone = new QueryBuilder(DbHandler)
        {
            _outerQuery = _outerQuery,
            _selectPart = _selectPart,
            _fromPart = _fromPart,
            _wherePart = _wherePart,
            _groupByPart = _groupByPart,
            _havingPart = _havingPart,
            _orderByPart = _orderByPart,
            _limitPart = _limitPart,
            Options = Options
        };

        foreach (var cte in _ctes)
            clone._ctes.Add(cte.Key, cte.Value.Clone());

        foreach (var element in _selectElements)
            clone._selectElements.Add(element.Key, element.Value);

        return clone;
    }

    [return: NotNullIfNotNull(nameof(clause))]
    private static string? RemoveSqlKeyword(string? clause, string keyword)
    {
        // Matching is case-sensitive and needs a space after the keyword. Leading whitespace is
        // ignored for the test, so "  WHERE a = 1" becomes "a = 1", while "where a = 1" is kept
        // unchanged.
        if (string.IsNullOrEmpty(clause) || !clause.TrimStart().StartsWith(keyword + " ")) return clause;
        // Splits at the first occurrence, which is the leading keyword, and keeps the rest intact
        // even if it repeats the keyword.
        return clause.Split(keyword + " ", 2)[1];
    }
}
