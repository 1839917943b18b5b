/*
 * Holds the SQL text the schema adapters run to browse a source's catalog, grouped by database
 * dialect, with up to four queries per dialect: the whole schema tree, the list of schemas, one
 * page of tables, and for PostgreSQL and ClickHouse a plain column listing of one warehouse
 * schema. Table pages are keyed by table name. The inner query picks at most the limit of table
 * names greater than the cursor, in name order, and the outer query returns every column of those
 * tables. For example, with a limit of 2 and tables a, b, c, the first page (null cursor) holds a
 * and b, and passing "b" as the cursor gives c. The properties only return text, so callers must
 * substitute the placeholders before running a query.
 */
namespace ZaldeTec.Resources.FileResources;

/// <summary>
/// File resources of the server: SQL templates, JSON catalogues and texts. Each property returns
/// the text of one resource.
/// </summary>
/// <remarks>
/// Schema browser templates (SchemaAdapter and its implementations). A schema tree and a table
/// page return one row per column laid out as schema, table, column, type and, where the database
/// tells it, the key constraint ("PRIMARY KEY" or "FOREIGN KEY"). A schemas query returns the
/// schema name in its first column. Table pages take the placeholders the adapters replace: the
/// schema name, the cursor (the last table name of the previous page, or null), the number of
/// tables and the search text (or null). Adapters escape the values before they replace them.
/// </remarks>
public static partial class FileResources
{
    #region PostgreSQL

    /// <summary>
    /// The LEFT JOIN keeps columns that have no key, and their constraint type comes back NULL. A
    /// column that sits in both a primary key and a foreign key, or in two foreign keys, matches
    /// more than one key row and so appears more than once. In PostgreSQL LIKE, the backslash
    /// escapes the underscore. So 'pg\_toast%' drops pg_toast and pg_toast_temp_1, and
    /// 'pg\_temp\_%' drops pg_temp_3. A name such as pgXtoast is kept. Ordering by ordinal_position
    /// keeps the columns in their declared order within each table.
    /// </summary>
    public static string SchemaTreeQueryPostgres => """
        SELECT c.table_schema, c.table_name, c.column_name, c.data_type, k.constraint_type
        FROM information_schema.columns c
        LEFT JOIN (
            SELECT kcu.table_schema, kcu.table_name, kcu.column_name, tc.constraint_type
            FROM information_schema.key_column_usage kcu
            JOIN information_schema.table_constraints tc
                ON tc.constraint_schema = kcu.constraint_schema AND tc.constraint_name = kcu.constraint_name
            WHERE tc.constraint_type IN ('PRIMARY KEY', 'FOREIGN KEY')
        ) k ON k.table_schema = c.table_schema AND k.table_name = c.table_name AND k.column_name = c.column_name
        WHERE c.table_schema NOT IN ('pg_catalog', 'information_schema')
            AND c.table_schema NOT LIKE 'pg\_toast%'
            AND c.table_schema NOT LIKE 'pg\_temp\_%'
        ORDER BY c.table_schema, c.table_name, c.ordinal_position
        """;

    /// <summary>
    /// The exclusions match the schema tree query, so the schema list and the tree show the same
    /// schemas.
    /// </summary>
    public static string SchemasQueryPostgres => """
        SELECT s.schema_name
        FROM information_schema.schemata s
        WHERE s.schema_name NOT IN ('pg_catalog', 'information_schema')
            AND s.schema_name NOT LIKE 'pg\_toast%'
            AND s.schema_name NOT LIKE 'pg\_temp\_%'
        ORDER BY s.schema_name
        """;

    /// <summary>
    /// Placeholders: @SchemaName, @CursorValue, @LimitValue, @SearchString.
    /// </summary>
    public static string TablesQueryPostgres => """
        SELECT c.table_schema, c.table_name, c.column_name, c.data_type, k.constraint_type
        FROM (
            SELECT t.table_schema, t.table_name
            FROM information_schema.tables t
            WHERE t.table_schema = @SchemaName
                AND (CAST(@CursorValue AS text) IS NULL OR t.table_name > @CursorValue)
                AND (CAST(@SearchString AS text) IS NULL OR t.table_name ILIKE '%' || @SearchString || '%')
            ORDER BY t.table_name
            LIMIT @LimitValue
        ) p
        JOIN information_schema.columns c ON c.table_schema = p.table_schema AND c.table_name = p.table_name
        LEFT JOIN (
            SELECT kcu.table_schema, kcu.table_name, kcu.column_name, tc.constraint_type
            FROM information_schema.key_column_usage kcu
            JOIN information_schema.table_constraints tc
                ON tc.constraint_schema = kcu.constraint_schema AND tc.constraint_name = kcu.constraint_name
            WHERE tc.constraint_type IN ('PRIMARY KEY', 'FOREIGN KEY')
        ) k ON k.table_schema = c.table_schema AND k.table_name = c.table_name AND k.column_name = c.column_name
        ORDER BY c.table_name, c.ordinal_position
        """;

    /// <summary>
    /// Tables of a warehouse schema, one row per column: schema, table, column, type.
    /// Placeholder: @SchemaName.
    /// </summary>
    public static string DwhTablesQueryPostgres => """
        SELECT c.table_schema, c.table_name, c.column_name, c.data_type
        FROM information_schema.columns c
        WHERE c.table_schema = @SchemaName
        ORDER BY c.table_name, c.ordinal_position
        """;

    #endregion

    #region ClickHouse

    /// <summary>
    /// ClickHouse databases stand in for schemas here. The fifth column is only ever 'PRIMARY KEY'
    /// or an empty string, never NULL, so non-key columns read differently from the other dialects,
    /// where they come back NULL. Columns are ordered by their position within each table.
    /// </summary>
    public static string SchemaTreeQueryClickhouse => """
        SELECT c.database, c.table, c.name, c.type, if(c.is_in_primary_key = 1, 'PRIMARY KEY', '')
        FROM system.columns c
        WHERE c.database NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema')
        ORDER BY c.database, c.table, c.position
        """;

    /// <summary>
    /// ClickHouse has both spellings of information_schema, so both are listed next to system. This
    /// keeps the list the same as the databases the tree query shows.
    /// </summary>
    public static string SchemasQueryClickhouse => """
        SELECT d.name
        FROM system.databases d
        WHERE d.name NOT IN ('system', 'INFORMATION_SCHEMA', 'information_schema')
        ORDER BY d.name
        """;

    /// <summary>
    /// Placeholders: @SchemaName, @CursorValue, @LimitValue, @SearchString.
    /// </summary>
    public static string TablesQueryClickhouse => """
        SELECT c.database, c.table, c.name, c.type, if(c.is_in_primary_key = 1, 'PRIMARY KEY', '')
        FROM system.columns c
        WHERE c.database = @SchemaName
            AND c.table IN (
                SELECT t.name
                FROM system.tables t
                WHERE t.database = @SchemaName
                    AND (isNull(@CursorValue) OR t.name > @CursorValue)
                    AND (isNull(@SearchString) OR positionCaseInsensitiveUTF8(t.name, @SearchString) > 0)
                ORDER BY t.name
                LIMIT @LimitValue)
        ORDER BY c.table, c.position
        """;

    /// <summary>
    /// Tables of a warehouse database, one row per column: database, table, column, type.
    /// Placeholder: @SchemaName.
    /// </summary>
    public static string DwhTablesQueryClickhouse => """
        SELECT c.database, c.table, c.name, c.type
        FROM system.columns c
        WHERE c.database = @SchemaName
        ORDER BY c.table, c.position
        """;

    #endregion

    #region SQL Server

    // No ORDER BY at the outer level: SQL Server rejects it when the text is used as a derived
    // table, and the adapters group the rows themselves.

    public static string SchemaTreeQuerySqlServer => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, k.CONSTRAINT_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS c
        LEFT JOIN (
            SELECT kcu.TABLE_SCHEMA, kcu.TABLE_NAME, kcu.COLUMN_NAME, tc.CONSTRAINT_TYPE
            FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
            JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                ON tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
            WHERE tc.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'FOREIGN KEY')
        ) k ON k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
        WHERE c.TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')
        """;

    /// <summary>
    /// In T-SQL LIKE, '[_]' matches a literal underscore. So 'db[_]%' drops schemas such as
    /// db_owner or db_datareader, while a schema named dbo or dbx stays. The guest schema is
    /// excluded here but not in the schema tree query, so it can still appear in the tree.
    /// </summary>
    public static string SchemasQuerySqlServer => """
        SELECT s.SCHEMA_NAME
        FROM INFORMATION_SCHEMA.SCHEMATA s
        WHERE s.SCHEMA_NAME NOT IN ('sys', 'INFORMATION_SCHEMA', 'guest')
            AND s.SCHEMA_NAME NOT LIKE 'db[_]%'
        """;

    /// <summary>
    /// Placeholders: @SchemaName, @CursorValue, @LimitValue, @SearchString (as N'...' literals).
    /// </summary>
    public static string TablesQuerySqlServer => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, k.CONSTRAINT_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS c
        LEFT JOIN (
            SELECT kcu.TABLE_SCHEMA, kcu.TABLE_NAME, kcu.COLUMN_NAME, tc.CONSTRAINT_TYPE
            FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
            JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                ON tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
            WHERE tc.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'FOREIGN KEY')
        ) k ON k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
        WHERE c.TABLE_SCHEMA = @SchemaName
            AND c.TABLE_NAME IN (
                SELECT TOP (@LimitValue) t.TABLE_NAME
                FROM INFORMATION_SCHEMA.TABLES t
                WHERE t.TABLE_SCHEMA = @SchemaName
                    AND (@CursorValue IS NULL OR t.TABLE_NAME > @CursorValue)
                    AND (@SearchString IS NULL OR t.TABLE_NAME LIKE N'%' + @SearchString + N'%')
                ORDER BY t.TABLE_NAME)
        """;

    #endregion

    #region Oracle

    /// <summary>
    /// Oracle users stand in for schemas, and only users with ORACLE_MAINTAINED = 'N' are listed,
    /// which leaves out the accounts Oracle itself maintains. The CASE turns 'P' into PRIMARY KEY
    /// and 'R' into FOREIGN KEY. With no ELSE, every other column yields NULL. The ALL_ views only
    /// show objects the connected user may access, so the tree depends on that user's grants.
    /// COLUMN_ID keeps the declared column order.
    /// </summary>
    public static string SchemaTreeQueryOracle => """
        SELECT c.OWNER, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE,
            CASE k.CONSTRAINT_TYPE WHEN 'P' THEN 'PRIMARY KEY' WHEN 'R' THEN 'FOREIGN KEY' END
        FROM ALL_TAB_COLUMNS c
        LEFT JOIN (
            SELECT cc.OWNER, cc.TABLE_NAME, cc.COLUMN_NAME, con.CONSTRAINT_TYPE
            FROM ALL_CONS_COLUMNS cc
            JOIN ALL_CONSTRAINTS con ON con.OWNER = cc.OWNER AND con.CONSTRAINT_NAME = cc.CONSTRAINT_NAME
            WHERE con.CONSTRAINT_TYPE IN ('P', 'R')
        ) k ON k.OWNER = c.OWNER AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
        WHERE c.OWNER IN (SELECT u.USERNAME FROM ALL_USERS u WHERE u.ORACLE_MAINTAINED = 'N')
        ORDER BY c.OWNER, c.TABLE_NAME, c.COLUMN_ID
        """;

    /// <summary>
    /// Uses the same ORACLE_MAINTAINED filter as the tree query, so the schemas offered match the
    /// owners the tree lists.
    /// </summary>
    public static string SchemasQueryOracle => """
        SELECT u.USERNAME
        FROM ALL_USERS u
        WHERE u.ORACLE_MAINTAINED = 'N'
        ORDER BY u.USERNAME
        """;

    /// <summary>
    /// Placeholders: :SchemaName, :CursorValue, :LimitValue, :SearchString.
    /// </summary>
    public static string TablesQueryOracle => """
        SELECT c.OWNER, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE,
            CASE k.CONSTRAINT_TYPE WHEN 'P' THEN 'PRIMARY KEY' WHEN 'R' THEN 'FOREIGN KEY' END
        FROM ALL_TAB_COLUMNS c
        LEFT JOIN (
            SELECT cc.OWNER, cc.TABLE_NAME, cc.COLUMN_NAME, con.CONSTRAINT_TYPE
            FROM ALL_CONS_COLUMNS cc
            JOIN ALL_CONSTRAINTS con ON con.OWNER = cc.OWNER AND con.CONSTRAINT_NAME = cc.CONSTRAINT_NAME
            WHERE con.CONSTRAINT_TYPE IN ('P', 'R')
        ) k ON k.OWNER = c.OWNER AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
        WHERE c.OWNER = :SchemaName
            AND c.TABLE_NAME IN (
                SELECT t.TABLE_NAME
                FROM ALL_TABLES t
                WHERE t.OWNER = :SchemaName
                    AND (:CursorValue IS NULL OR t.TABLE_NAME > :CursorValue)
                    AND (:SearchString IS NULL OR UPPER(t.TABLE_NAME) LIKE '%' || UPPER(:SearchString) || '%')
                ORDER BY t.TABLE_NAME
                FETCH FIRST :LimitValue ROWS ONLY)
        ORDER BY c.TABLE_NAME, c.COLUMN_ID
        """;

    #endregion

    #region MySQL

    /// <summary>
    /// A column is reported as PRIMARY KEY when COLUMN_KEY is 'PRI'. Otherwise it is FOREIGN KEY
    /// when KEY_COLUMN_USAGE has a row for it that references another table, and NULL when neither
    /// holds. EXISTS is used instead of a join, so each column yields exactly one row. A column
    /// that is both primary and foreign key shows as PRIMARY KEY. The ODBC MySQL tree reuses this
    /// same text.
    /// </summary>
    public static string SchemaTreeQueryMysql => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE,
            CASE
                WHEN c.COLUMN_KEY = 'PRI' THEN 'PRIMARY KEY'
                WHEN EXISTS (
                    SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k
                    WHERE k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME
                        AND k.COLUMN_NAME = c.COLUMN_NAME AND k.REFERENCED_TABLE_NAME IS NOT NULL)
                    THEN 'FOREIGN KEY'
            END
        FROM information_schema.COLUMNS c
        WHERE c.TABLE_SCHEMA NOT IN ('mysql', 'information_schema', 'performance_schema', 'sys')
        ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION
        """;

    /// <summary>
    /// The schema tree of MySQL sources connected through ODBC.
    /// </summary>
    public static string mySQLschemaTreeQuery => SchemaTreeQueryMysql;

    /// <summary>
    /// Excludes the same four system schemas as the MySQL tree query.
    /// </summary>
    public static string SchemasQueryMysql => """
        SELECT s.SCHEMA_NAME
        FROM information_schema.SCHEMATA s
        WHERE s.SCHEMA_NAME NOT IN ('mysql', 'information_schema', 'performance_schema', 'sys')
        ORDER BY s.SCHEMA_NAME
        """;

    /// <summary>
    /// Placeholders: @SchemaName, @CursorValue, @LimitValue, @SearchString.
    /// </summary>
    public static string TablesQueryMysql => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE,
            CASE
                WHEN c.COLUMN_KEY = 'PRI' THEN 'PRIMARY KEY'
                WHEN EXISTS (
                    SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k
                    WHERE k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME
                        AND k.COLUMN_NAME = c.COLUMN_NAME AND k.REFERENCED_TABLE_NAME IS NOT NULL)
                    THEN 'FOREIGN KEY'
            END
        FROM information_schema.COLUMNS c
        JOIN (
            SELECT t.TABLE_NAME
            FROM information_schema.TABLES t
            WHERE t.TABLE_SCHEMA = @SchemaName
                AND (@CursorValue IS NULL OR t.TABLE_NAME > @CursorValue)
                AND (@SearchString IS NULL OR t.TABLE_NAME LIKE CONCAT('%', @SearchString, '%'))
            ORDER BY t.TABLE_NAME
            LIMIT @LimitValue
        ) p ON p.TABLE_NAME = c.TABLE_NAME
        WHERE c.TABLE_SCHEMA = @SchemaName
        ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION
        """;

    #endregion

    #region Firebird

    // Firebird has no schemas: every table is listed under the one schema "PUBLIC".

    private const string FirebirdColumns = """
        SELECT 'PUBLIC', TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME),
            CASE f.RDB$FIELD_TYPE
                WHEN 7 THEN 'SMALLINT' WHEN 8 THEN 'INTEGER' WHEN 10 THEN 'FLOAT' WHEN 12 THEN 'DATE'
                WHEN 13 THEN 'TIME' WHEN 14 THEN 'CHAR' WHEN 16 THEN 'BIGINT' WHEN 23 THEN 'BOOLEAN'
                WHEN 27 THEN 'DOUBLE PRECISION' WHEN 35 THEN 'TIMESTAMP' WHEN 37 THEN 'VARCHAR'
                WHEN 261 THEN 'BLOB' ELSE 'UNKNOWN'
            END,
            (SELECT FIRST 1 TRIM(rc.RDB$CONSTRAINT_TYPE)
             FROM RDB$RELATION_CONSTRAINTS rc
             JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = rc.RDB$INDEX_NAME
             WHERE rc.RDB$RELATION_NAME = rf.RDB$RELATION_NAME AND s.RDB$FIELD_NAME = rf.RDB$FIELD_NAME
                 AND rc.RDB$CONSTRAINT_TYPE IN ('PRIMARY KEY', 'FOREIGN KEY'))
        FROM RDB$RELATION_FIELDS rf
        JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
        JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = rf.RDB$RELATION_NAME
        WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0
        """;

    /// <summary>
    /// The appended raw string starts with an empty line, so the result begins with a line break.
    /// That puts ORDER BY on its own line after the WHERE clause of the shared column query, and
    /// the tables query relies on the same break to continue that WHERE with AND. Relation and
    /// field names are trimmed in the output, because Firebird stores them space-padded.
    /// RDB$FIELD_POSITION keeps the declared column order.
    /// </summary>
    public static string SchemaTreeQueryFirebird => FirebirdColumns + """

        ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION
        """;

    /// <summary>
    /// RDB$DATABASE always holds exactly one row, so this returns the single schema 'PUBLIC'. That
    /// is the same constant the column queries put in their first column.
    /// </summary>
    public static string SchemasQueryFirebird => "SELECT 'PUBLIC' FROM RDB$DATABASE";

    /// <summary>
    /// Placeholders: :CursorValue, :LimitValue, :SearchString.
    /// </summary>
    public static string TablesQueryFirebird => FirebirdColumns + """

            AND rf.RDB$RELATION_NAME IN (
                SELECT FIRST :LimitValue r2.RDB$RELATION_NAME
                FROM RDB$RELATIONS r2
                WHERE COALESCE(r2.RDB$SYSTEM_FLAG, 0) = 0
                    AND (CAST(:CursorValue AS VARCHAR(63)) IS NULL OR TRIM(r2.RDB$RELATION_NAME) > :CursorValue)
                    AND (CAST(:SearchString AS VARCHAR(63)) IS NULL OR TRIM(r2.RDB$RELATION_NAME) CONTAINING :SearchString)
                ORDER BY r2.RDB$RELATION_NAME)
        ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION
        """;

    #endregion

    #region Common (ODBC)

    // Standard INFORMATION_SCHEMA views, for ODBC sources. The schema tree also serves as the
    // schemas query: its first column is the schema.

    public static string SchemaTreeQueryCommon => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS c
        WHERE c.TABLE_SCHEMA NOT IN ('information_schema', 'INFORMATION_SCHEMA', 'pg_catalog', 'sys')
        ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION
        """;

    /// <summary>
    /// Placeholders: @SchemaName, @CursorValue, @LimitValue, @SearchString. A table is on the page
    /// when fewer than @LimitValue matching tables sort before it.
    /// </summary>
    public static string TablesQueryCommon => """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS c
        WHERE c.TABLE_SCHEMA = @SchemaName
            AND (@CursorValue IS NULL OR c.TABLE_NAME > @CursorValue)
            AND (@SearchString IS NULL OR UPPER(c.TABLE_NAME) LIKE '%' || UPPER(@SearchString) || '%')
            AND (SELECT COUNT(*)
                 FROM INFORMATION_SCHEMA.TABLES t
                 WHERE t.TABLE_SCHEMA = c.TABLE_SCHEMA
                     AND (@CursorValue IS NULL OR t.TABLE_NAME > @CursorValue)
                     AND (@SearchString IS NULL OR UPPER(t.TABLE_NAME) LIKE '%' || UPPER(@SearchString) || '%')
                     AND t.TABLE_NAME < c.TABLE_NAME) < @LimitValue
        ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION
        """;

    #endregion

    #region Trino (ODBC)

    /// <summary>
    /// Schemas of a catalog. Placeholder: {databaseName} (inside a literal).
    /// </summary>
    public static string SchemasQueryOdbcTrino => """
        SELECT s.table_schem
        FROM system.jdbc.schemas s
        WHERE s.table_catalog = '{databaseName}' AND s.table_schem <> 'information_schema'
        ORDER BY s.table_schem
        """;

    /// <summary>
    /// One row per column laid out as table, column, type. Placeholders (inside literals, empty
    /// when not given): {databaseName}, {schemaName}, {cursorValue}, {searchString}; and
    /// {limitValue}.
    /// </summary>
    public static string TablesQueryOdbcTrino => """
        SELECT c.table_name, c.column_name, c.type_name
        FROM system.jdbc.columns c
        WHERE c.table_cat = '{databaseName}' AND c.table_schem = '{schemaName}'
            AND c.table_name IN (
                SELECT t.table_name
                FROM system.jdbc.tables t
                WHERE t.table_cat = '{databaseName}' AND t.table_schem = '{schemaName}'
                    AND ('{cursorValue}' = '' OR t.table_name > '{cursorValue}')
                    AND ('{searchString}' = '' OR lower(t.table_name) LIKE lower('%{searchString}%'))
                ORDER BY t.table_name
                LIMIT {limitValue})
        ORDER BY c.table_name, c.ordinal_position
        """;

    #endregion
}
