/*
 * Compares the schema that the migrations build with the schema EnsureCreated builds from the
 * model, each in a fresh PostgreSQL database with a random name. It also checks that the data
 * protection keys context migrates. Schema turns each database's catalog into a set of text lines,
 * so two databases can be compared as set differences. Drop runs in finally blocks, so a failed
 * assertion still removes the databases.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Xunit;
using ZaldeTec.Database.DbContext.DataProtection;

namespace ZaldeTec.Tests.Database;

/// <summary>
/// Database.Migrate() on an empty database, as DbInitializer runs it at start: the migrations must
/// build the schema the model describes.
/// </summary>
public class MigrationsTests
{
    /// <summary>
    /// Connection to the server without a database name; each use appends its own Database= part,
    /// and Drop connects to the postgres database to remove the others.
    /// </summary>
    private const string Server = "Host=localhost;Port=5432;Username=zaldetec;Password=zaldetec";

    [Fact]
    public void Migrate_builds_the_tables_columns_and_keys_of_the_model()
    {
        // Eight hex characters of a new GUID make each test's database name different from every
        // other run.
        var migrated = "zaldetec_tests_migrated_" + Guid.NewGuid().ToString("N")[..8];
        var created = "zaldetec_tests_created_" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Migrate applies every migration in order, while EnsureCreated builds the tables
            // straight from the model and writes no migration history.
            using (var context = ContextFactory.Create(database: migrated))
                context.Database.Migrate();
            using (var context = ContextFactory.Create(database: created))
                context.Database.EnsureCreated();

            var expected = Schema(created);
            var actual = Schema(migrated);

            // "missing" = in the model's schema only, "extra" = built by the migrations only.
            var differences = expected.Except(actual).Select(line => "missing: " + line)
                .Concat(actual.Except(expected).Select(line => "extra: " + line)).Order().ToList();
            // Order sorts by the whole line, so all extra lines are listed before all missing
            // ones, and the failure message shows each difference on its own line.
            Assert.True(differences.Count == 0, string.Join("\n", differences));
        }
        finally
        {
            // DROP DATABASE IF EXISTS skips a database that creation never reached, so cleanup
            // does not throw over an earlier failure.
            Drop(migrated);
            Drop(created);
        }
    }

    [Fact]
    public void Migrate_creates_the_data_protection_keys_table()
    {
        var database = "zaldetec_tests_keys_" + Guid.NewGuid().ToString("N")[..8];
        // This is a separate DbContext type, so it gets its own Npgsql options on the same server
        // rather than a context from ContextFactory.
        var options = new DbContextOptionsBuilder<DataProtectionKeysDbContext>()
            .UseNpgsql($"{Server};Database={database}").Options;
        try
        {
            using var context = new DataProtectionKeysDbContext(options);
            context.Database.Migrate();

            // The table has just been migrated and so is empty; querying it shows the table exists
            // with the columns the model reads.
            Assert.Empty(context.DataProtectionKeys);
        }
        finally
        {
            Drop(database);
        }
    }

    /// <summary>
    /// One line per table, column (type, nullability), primary key, foreign key (with its delete rule) and unique
    /// constraint or index of the public schema, read from the catalog. Views (the SQL files'
    /// views) and indexes that SQL creates under other names than EF's IX_ are not the model's.
    /// </summary>
    private static HashSet<string> Schema(string database)
    {
        // Four queries joined by UNION ALL each give one text line per object, for example "column
        // T.C int4 NO". Key and index columns come from conkey or indkey joined to pg_attribute
        // and ordered with WITH ORDINALITY, so a key on (A,B) differs from one on (B,A).
        // __EFMigrationsHistory is left out because only Migrate creates it. The LIKE pattern
        // escapes the underscore, which would otherwise match any character, and starts with a
        // quote because regclass quotes names that contain capitals.
        const string sql = """
            SELECT 'table ' || table_name FROM information_schema.tables
            WHERE table_schema = 'public' AND table_type = 'BASE TABLE' AND table_name <> '__EFMigrationsHistory'
            UNION ALL
            SELECT format('column %s.%s %s %s', c.table_name, c.column_name, c.udt_name, c.is_nullable)
            FROM information_schema.columns c
            JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name AND t.table_type = 'BASE TABLE'
            WHERE c.table_schema = 'public' AND c.table_name <> '__EFMigrationsHistory'
            UNION ALL
            SELECT format('%s %s(%s)%s', CASE con.contype WHEN 'p' THEN 'primary key' WHEN 'u' THEN 'unique' ELSE 'foreign key' END,
                          con.conrelid::regclass,
                          (SELECT string_agg(a.attname, ',' ORDER BY k.n) FROM unnest(con.conkey) WITH ORDINALITY k(att, n)
                           JOIN pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.att),
                          CASE WHEN con.contype = 'f' THEN format(' -> %s(%s) on delete %s', con.confrelid::regclass,
                              (SELECT string_agg(a.attname, ',' ORDER BY k.n) FROM unnest(con.confkey) WITH ORDINALITY k(att, n)
                               JOIN pg_attribute a ON a.attrelid = con.confrelid AND a.attnum = k.att),
                              CASE con.confdeltype WHEN 'a' THEN 'no action' WHEN 'r' THEN 'restrict' WHEN 'c' THEN 'cascade'
                                  WHEN 'n' THEN 'set null' ELSE 'set default' END) ELSE '' END)
            FROM pg_constraint con
            WHERE con.connamespace = 'public'::regnamespace AND con.contype IN ('p', 'u', 'f')
              AND con.conrelid::regclass::text <> '"__EFMigrationsHistory"'
            UNION ALL
            SELECT format('unique index %s(%s)', ix.indrelid::regclass,
                          (SELECT string_agg(a.attname, ',' ORDER BY k.n) FROM unnest(ix.indkey::int2[]) WITH ORDINALITY k(att, n)
                           JOIN pg_attribute a ON a.attrelid = ix.indrelid AND a.attnum = k.att))
            FROM pg_index ix
            JOIN pg_class t ON t.oid = ix.indrelid
            WHERE t.relnamespace = 'public'::regnamespace AND ix.indisunique AND NOT ix.indisprimary
              AND ix.indexrelid::regclass::text LIKE '"IX\_%'
            """;
        using var connection = new NpgsqlConnection($"{Server};Database={database}");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        using var reader = command.ExecuteReader();
        // A set, so the order in which rows come back does not affect the comparison, and repeated
        // lines count once.
        var lines = new HashSet<string>();
        while (reader.Read())
            lines.Add(reader.GetString(0));
        return lines;
    }

    private static void Drop(string database)
    {
        // Pooled connections to the target database would stay open after use; clearing the pools
        // and using WITH (FORCE) end them, so the drop is not refused.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection($"{Server};Database=postgres");
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}
