using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251219121736_Expressions_Title_SetEmptyString")]
public partial class Expressions_Title_SetEmptyString : Migration {
    /// <summary>
    /// A title is blanked only if the measure is simple and one of its referenced dataset fields
    /// has an alias equal to the title. For example, "Revenue" referencing a field aliased
    /// "Revenue" becomes ''. The information_schema guard skips the update when IsSimple is absent.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Сброс автогенерированных названий у простых мер
        migrationBuilder.Sql(@"
            DO $$
            BEGIN
                IF EXISTS (
                    SELECT 1
                    FROM information_schema.columns
                    WHERE table_name = 'DashboardItemMeasures'
                    AND column_name = 'IsSimple'
                ) THEN
                    UPDATE ""Expressions"" e
                    SET ""Title"" = ''
                    WHERE EXISTS (
                        SELECT 1
                        FROM ""DashboardItemMeasures"" dim
                        JOIN ""ExpressionFieldReferences"" efr ON dim.""ExpressionId"" = efr.""ExpressionId""
                        JOIN ""EtlTableFields"" etf ON etf.""Id"" = efr.""DataSetFieldId""
                            AND etf.""ColumnAlias"" = e.""Title""
                        WHERE dim.""ExpressionId"" = e.""Id""
                          AND dim.""IsSimple"" = true
                    );
                END IF;
            END $$;
        ", suppressTransaction: false);

        // IF EXISTS makes this a no-op when the column is already absent.
        migrationBuilder.Sql(
            @"
                ALTER TABLE ""DashboardItemMeasures""
                DROP COLUMN IF EXISTS ""IsSimple"";
            "
        );
    }

    /// <summary>
    /// Rollback restores neither the cleared titles nor the dropped column.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
    }
}
