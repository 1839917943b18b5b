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
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Quoted names stop PostgreSQL from lowercasing them; IF EXISTS lets this run where the
        // column is already gone.
        migrationBuilder.Sql(
            @"
                ALTER TABLE ""DashboardItemMeasures""
                DROP COLUMN IF EXISTS ""IsSimple"";
            "
        );
    }

    /// <summary>
    /// Reverting leaves the column dropped, and its data is not restored.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
    }
}
