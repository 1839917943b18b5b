/*
 * Runs PostgreSQL SQL templates from FileResources against a local server, filling their
 * placeholders by plain text replacement and reading every column back as a string. The calendar
 * test checks that a date range yields one row per day. The tables tests create a throwaway schema
 * with three tables, run the tables query with a cursor, limit or search text, and drop the schema
 * afterwards.
 */
using Xunit;
using Npgsql;
using ZaldeTec.Resources.FileResources;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The PostgreSQL templates of FileResources, run on the local server the way their callers fill
/// them (CalendarDataSetsService, PostgresSchemaAdapter).
/// </summary>
public sealed class FileResourcesPostgresTests
{
    private const string ConnectionString = "Host=localhost;Username=zaldetec;Password=zaldetec;Database=postgres";

    [Fact]
    public async Task CalendarQuery_GivesOneRowPerDayOfTheRange()
    {
        // The range is inclusive: Feb 27, 28 and 29 (2024 is a leap year), plus Mar 1 and 2, gives
        // 5 rows.
        var query = FileResources.postgresGenerateCalendarQuery
            .Replace("<startDate>", "2024-02-27")
            .Replace("<endDate>", "2024-03-02");

        var rows = await ReadAsync(query);

        Assert.Equal(5, rows.Count);
        // Row index 2 is 2024-02-29. Its last column is 4 for a Thursday, consistent with 5 for
        // the Friday checked below.
        Assert.Equal(["2024-02-29", "2024", "1", "2", "9", "29", "4"], rows[2]);
        Assert.Equal("5", rows[3][6]); // 2024-03-01 is a Friday
    }

    [Fact]
    public async Task TablesQuery_PagesAfterTheCursorAndMarksKeys()
    {
        await WithSchemaAsync(async schema =>
        {
            // Cursor "a" with limit 1 returns only the next table after a, which is b, with one
            // row per column. A column that is not a key gets an empty label, because ReadAsync
            // maps NULL to "".
            var rows = await ReadAsync(TablesQuery(schema, cursor: "a", limit: 1, search: null));

            Assert.Equal(
            [
                [schema, "b", "id", "integer", "PRIMARY KEY"],
                [schema, "b", "a_id", "integer", "FOREIGN KEY"],
                [schema, "b", "note", "character varying", ""]
            ], rows);
        });
    }

    [Fact]
    public async Task TablesQuery_KeepsOnlyTablesMatchingTheSearch()
    {
        await WithSchemaAsync(async schema =>
        {
            // "OTH" matches c_other, so the search ignores case. Tables a and b do not match.
            var rows = await ReadAsync(TablesQuery(schema, cursor: null, limit: 10, search: "OTH"));

            Assert.Equal([[schema, "c_other", "x", "integer", ""]], rows);
        });
    }

    /// <summary>
    /// Strings are wrapped in single quotes and a missing value becomes the SQL literal null. The
    /// inputs here are fixed test values.
    /// </summary>
    private static string TablesQuery(string schema, string? cursor, int limit, string? search) =>
        FileResources.TablesQueryPostgres
            .Replace("@SchemaName", $"'{schema}'")
            .Replace("@CursorValue", cursor is null ? "null" : $"'{cursor}'")
            .Replace("@LimitValue", limit.ToString())
            .Replace("@SearchString", search is null ? "null" : $"'{search}'");

    private static async Task WithSchemaAsync(Func<string, Task> test)
    {
        // Twelve hex characters from a fresh GUID give every test its own schema name.
        var schema = "web_" + Guid.NewGuid().ToString("N")[..12];
        await ExecuteAsync($"""
            CREATE SCHEMA {schema};
            CREATE TABLE {schema}.a (id int PRIMARY KEY, name text);
            CREATE TABLE {schema}.b (id int PRIMARY KEY, a_id int REFERENCES {schema}.a (id), note varchar(10));
            CREATE TABLE {schema}.c_other (x int);
            """);
        // The finally block drops the schema with CASCADE even when the assertions fail, so no
        // tables are left behind.
        try
        {
            await test(schema);
        }
        finally
        {
            await ExecuteAsync($"DROP SCHEMA {schema} CASCADE");
        }
    }

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<List<string[]>> ReadAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        // AllResultTypesAreUnknown makes Npgsql return every column as text, so GetString works on
        // integers and dates too.
        await using var command = new NpgsqlCommand(sql, connection) { AllResultTypesAreUnknown = true };
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string[]>();
        while (await reader.ReadAsync())
        {
            var row = new string[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                // NULL is read as an empty string so the expected rows can be plain string arrays.
                row[i] = reader.IsDBNull(i) ? "" : reader.GetString(i);
            }

            rows.Add(row);
        }

        return rows;
    }
}
