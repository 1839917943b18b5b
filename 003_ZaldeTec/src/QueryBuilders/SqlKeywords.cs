/*
 * Holds SQL words as public string constants in static classes that the builders join into
 * statement text, so each value is bare, with no leading or trailing space, and a phrase of
 * several words keeps single spaces between them.
 */
namespace ZaldeTec.QueryBuilders;

// SQL keywords the query code writes into its statements. The callers name the same kind of
// constants under several class names; each class below holds only the members its callers read.

/// <summary>Used by ClickhouseDataHandler.4.</summary>
public static class SQLKeyword
{
    public const string AND = "AND";
    public const string AS = "AS";
    public const string CAST = "CAST";
    public const string CHARINDEX = "CHARINDEX";
    public const string COALESCE = "COALESCE";
    public const string CREATE = "CREATE";
    public const string DATABASE = "DATABASE";
    public const string DISTINCT = "DISTINCT";
    public const string ENGINE = "ENGINE";
    public const string EXISTS = "EXISTS";
    public const string FROM = "FROM";
    public const string LEN = "LEN";
    /// <summary>
    /// LIMIT and OFFSET combine as "LIMIT 10 OFFSET 20", which skips 20 rows and returns the next
    /// 10.
    /// </summary>
    public const string LIMIT = "LIMIT";
    public const string OFFSET = "OFFSET";
    public const string ORDER_BY = "ORDER BY";
    public const string RENAME = "RENAME";
    public const string SELECT = "SELECT";
    public const string SUBSTRING = "SUBSTRING";
    public const string TABLE = "TABLE";
    public const string TO = "TO";
    public const string WHERE = "WHERE";
}

/// <summary>Used by AbstractFormulasQueryComposer.7.</summary>
public static class SQLConstants
{
    /// <summary>
    /// These three values repeat members of SQLKeyword under the same names, but the two classes
    /// are separate types, so a change to one leaves the other as it is.
    /// </summary>
    public const string AS = "AS";
    public const string FROM = "FROM";
    public const string SELECT = "SELECT";
}

/// <summary>Used by FillTransformationApache, FillTransformationClickhouse, FillTransformationOracle, FilterTransformation, GeoJsonTransformation.</summary>
public static class PsqlKeyword
{
    public const string And = "AND";
    public const string As = "AS";
    public const string Between = "BETWEEN";
    public const string Cast = "CAST";
    public const string Coalesce = "COALESCE";
    /// <summary>
    /// Rows, Between, UnboundedPreceding, And and CurrentRow joined with spaces give "ROWS BETWEEN
    /// UNBOUNDED PRECEDING AND CURRENT ROW", a frame from the first row of the partition to the
    /// current one; UnboundedFollowing ends a frame at the partition's last row instead.
    /// </summary>
    public const string CurrentRow = "CURRENT ROW";
    /// <summary>
    /// A whole clause: the table name follows it, and a missing table raises no error.
    /// </summary>
    public const string DropTableIfExists = "DROP TABLE IF EXISTS";
    public const string From = "FROM";
    public const string If = "IF";
    public const string Is = "IS";
    public const string Null = "NULL";
    /// <summary>
    /// NULLIF(a, b) gives NULL when a equals b and a otherwise, so NULLIF(TRIM(x), '') turns a
    /// blank text into NULL.
    /// </summary>
    public const string Nullif = "NULLIF";
    public const string Or = "OR";
    public const string OrderBy = "ORDER BY";
    public const string Over = "OVER";
    public const string Rows = "ROWS";
    public const string Select = "SELECT";
    public const string Trim = "TRIM";
    public const string UnboundedFollowing = "UNBOUNDED FOLLOWING";
    public const string UnboundedPreceding = "UNBOUNDED PRECEDING";
    public const string Where = "WHERE";
}

/// <summary>Used by UniqueTransformation, UnpivotQueryTransformer, UnpivotTransformation, UnsplitTransformation.</summary>
/// <summary>DDL words of the data-warehouse connection handlers (ClickHouse, PostgreSQL).</summary>
public static class DwhKeyword
{
    public const string As = "AS";
    public const string Create = "CREATE";
    public const string Drop = "DROP";
    /// <summary>
    /// CREATE TABLE in ClickHouse takes an ENGINE clause that names the table engine.
    /// </summary>
    public const string Engine = "ENGINE";
    public const string Exists = "EXISTS";
    public const string From = "FROM";
    public const string If = "IF";
    public const string Schema = "SCHEMA";
    public const string Select = "SELECT";
    public const string Table = "TABLE";
    public const string Where = "WHERE";
    /// <summary>
    /// In PostgreSQL, CREATE TABLE t AS SELECT ... WITH NO DATA copies the column layout of the
    /// query without copying any rows.
    /// </summary>
    public const string WithNoData = "WITH NO DATA";
}

public static class SqlKeyword
{
    public const string And = "AND";
    /// <summary>
    /// AS and As, FROM and From, SELECT and Select hold equal values under separate names, so
    /// removing either spelling breaks the callers that read it.
    /// </summary>
    public const string AS = "AS";
    public const string As = "AS";
    public const string Coalesce = "COALESCE";
    public const string FROM = "FROM";
    public const string From = "FROM";
    /// <summary>
    /// The IS is part of the value because a comparison such as "x = NULL" is never true in SQL,
    /// while "x IS NULL" matches the empty rows.
    /// </summary>
    public const string IsNotNull = "IS NOT NULL";
    public const string IsNull = "IS NULL";
    public const string NullIf = "NULLIF";
    public const string OrderBy = "ORDER BY";
    /// <summary>
    /// The empty parentheses belong to the value, so a caller appends only the window, e.g. "(ORDER
    /// BY id)", to get "ROW_NUMBER() OVER (ORDER BY id)".
    /// </summary>
    public const string RowNumberOver = "ROW_NUMBER() OVER";
    public const string SELECT = "SELECT";
    public const string Select = "SELECT";
    public const string Trim = "TRIM";
    public const string Where = "WHERE";
}

/// <summary>Used by LetterCaseTransformation, MSSQLDataHandler, RenamePackTransformation, RenameTransformation, ReplaceTransformation, RowsTransformation, SortTransformation.</summary>
public static class Keywords
{
    public const string AS = "AS";
    public const string As = "AS";
    public const string FROM = "FROM";
    /// <summary>
    /// Offset, Rows, Fetch, Next, Rows and Only build "OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY",
    /// which skips 20 rows and returns 10; SQL Server accepts this clause only after an ORDER BY.
    /// </summary>
    public const string Fetch = "FETCH";
    public const string From = "FROM";
    public const string Next = "NEXT";
    public const string ORDER_BY = "ORDER BY";
    public const string Offset = "OFFSET";
    public const string Only = "ONLY";
    public const string Rows = "ROWS";
}

/// <summary>Used by PostgreSQLDatabaseQueryHandler.</summary>
public static class Keyword
{
    public const string AND = "AND";
    public const string AS = "AS";
    public const string FROM = "FROM";
    public const string GROUP_BY = "GROUP BY";
    public const string JOIN = "JOIN";
    /// <summary>
    /// NOT BETWEEN is inclusive at both bounds, so "x NOT BETWEEN 1 AND 5" keeps 0 and 6 but drops
    /// 1 and 5.
    /// </summary>
    public const string NOT_BETWEEN = "NOT BETWEEN";
    public const string ON = "ON";
    public const string SELECT = "SELECT";
    public const string WHERE = "WHERE";
}

/// <summary>Used by AbstractDataWarehouseHandler.</summary>
public static class SqlPartsConstants
{
    public const string ALTER_TABLE = "ALTER TABLE";
    public const string AS = "AS";
    public const string COUNT = "COUNT";
    public const string CREATE = "CREATE";
    public const string DATABASE = "DATABASE";
    public const string DISTINCT = "DISTINCT";
    public const string DROP = "DROP";
    public const string FROM = "FROM";
    public const string IF_NOT_EXISTS = "IF NOT EXISTS";
    public const string INSERT = "INSERT";
    public const string INTERSECT = "INTERSECT";
    public const string INTO = "INTO";
    /// <summary>
    /// RENAME TABLE a TO b is ClickHouse syntax; SET SCHEMA follows ALTER TABLE in PostgreSQL, as
    /// in "ALTER TABLE a SET SCHEMA s".
    /// </summary>
    public const string RENAME_TABLE = "RENAME TABLE";
    public const string SELECT = "SELECT";
    public const string SET_SCHEMA = "SET SCHEMA";
    public const string TABLE = "TABLE";
    public const string TO = "TO";
    /// <summary>
    /// For inputs {1,2} and {2,3}, UNION gives 1,2,3 with duplicates removed, UNION ALL gives
    /// 1,2,2,3, and INTERSECT gives 2.
    /// </summary>
    public const string UNION = "UNION";
    public const string UNIONALL = "UNION ALL";
    public const string VALUES = "VALUES";
}

/// <summary>Used by AbstractDatabaseHandler, AbstractFormulasQueryComposer.2.</summary>
public static class SqlConstants
{
    public const string AND = "AND";
    public const string As = "AS";
    public const string Count = "COUNT";
    public const string Distinct = "DISTINCT";
    public const string From = "FROM";
    /// <summary>
    /// In PostgreSQL, LEFT JOIN LATERAL lets the joined subquery read columns of the tables before
    /// it, and keeps the left row when the subquery returns nothing.
    /// </summary>
    public const string LeftJoinLateral = "LEFT JOIN LATERAL";
    public const string Limit = "LIMIT";
    public const string OR = "OR";
    public const string Offset = "OFFSET";
    public const string On = "ON";
    public const string OrderBy = "ORDER BY";
    public const string Select = "SELECT";
}

/// <summary>Used by OracleDatabaseQueryHandler.</summary>
public static class QueryParts
{
    public const string AndReservedWord = "AND";
    public const string AsReservedWord = "AS";
    /// <summary>
    /// Case, When, Then, Else and End build "CASE WHEN x &gt; 0 THEN 1 ELSE 0 END"; without ELSE a
    /// row that meets no WHEN gets NULL.
    /// </summary>
    public const string CaseReservedWord = "CASE";
    /// <summary>
    /// CROSS JOIN pairs every row with every row, so 3 rows against 4 give 12.
    /// </summary>
    public const string CrossJoinReservedWord = "CROSS JOIN";
    public const string ElseReservedWord = "ELSE";
    public const string EndReservedWord = "END";
    public const string FromReservedWord = "FROM";
    public const string GroupByReservedWord = "GROUP BY";
    public const string JoinReservedWord = "JOIN";
    public const string NotBetweenReservedWord = "NOT BETWEEN";
    public const string OnReservedWord = "ON";
    public const string OrderByReservedWord = "ORDER BY";
    public const string SelectReservedWord = "SELECT";
    public const string ThenReservedWord = "THEN";
    public const string WhenReservedWord = "WHEN";
    public const string WhereReservedWord = "WHERE";
    /// <summary>
    /// In Oracle this follows an ordered-set aggregate, e.g. LISTAGG(name, ',') WITHIN GROUP (ORDER
    /// BY name).
    /// </summary>
    public const string WithinGroupReservedWord = "WITHIN GROUP";
}

/// <summary>Used by MSSQLDatabaseQueryHandler.</summary>
public static class SqlCodeSections
{
    public const string AS = "AS";
    public const string CASE = "CASE";
    public const string ELSE = "ELSE";
    public const string END = "END";
    public const string FROM = "FROM";
    public const string THEN = "THEN";
    public const string WHEN = "WHEN";
    public const string WHERE = "WHERE";
}

/// <summary>Used by OracleDataHandler.</summary>
public static class QueryPartWords
{
    /// <summary>
    /// FETCH_NEXT and ROWS_ONLY hold two words each, so "OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY"
    /// comes from four constants plus the numbers.
    /// </summary>
    public const string FETCH_NEXT = "FETCH NEXT";
    public const string OFFSET = "OFFSET";
    /// <summary>
    /// OUTER APPLY evaluates its right side once for each left row and keeps left rows for which it
    /// returns nothing.
    /// </summary>
    public const string OUTER_APPLY = "OUTER APPLY";
    public const string ROWS = "ROWS";
    public const string ROWS_ONLY = "ROWS ONLY";
}

/// <summary>ClickHouse function names and literals used by FillTransformationClickhouse, GeoJsonTransformation.</summary>
public static class ClickhouseKeyword
{
    /// <summary>
    /// ClickHouse matches these function names by case, so the camel casing is part of each value.
    /// </summary>
    public const string ArrayJoin = "arrayJoin";
    public const string ArrayZip = "arrayZip";
    public const string GroupArray = "groupArray";

    /// <summary>
    /// The type argument of CAST(x, 'Nullable(String)').
    /// </summary>
    public const string StrTypeNullable = "'Nullable(String)'";

    /// <summary>
    /// Stands for NULL while values are gathered: groupArray skips NULLs, so they are replaced
    /// with this text before it and turned back into NULL afterwards.
    /// </summary>
    public const string ValReplacedNull = "'__ZaldeTecNull__'";
}

/// <summary>Oracle keywords used by FillTransformationOracle.</summary>
public static class OracleKeyword
{
    /// <summary>
    /// In Oracle, FIRST_VALUE(x IGNORE NULLS) OVER (...) returns the first non-null x in the frame
    /// and LAST_VALUE the last one; without IGNORE NULLS a null at that end of the frame yields
    /// NULL.
    /// </summary>
    public const string FirstValue = "FIRST_VALUE";
    public const string IgnoreNulls = "IGNORE NULLS";
    public const string LastValue = "LAST_VALUE";
    /// <summary>
    /// ROWNUM numbers rows from 1 in the order Oracle returns them, before any ORDER BY of the same
    /// query is applied.
    /// </summary>
    public const string RowNum = "ROWNUM";
}
