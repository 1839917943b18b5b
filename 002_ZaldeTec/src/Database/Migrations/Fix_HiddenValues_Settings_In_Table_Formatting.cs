/*
 * Entity Framework Core migration for the ZaldeTec database context that runs an SQL data-fix
 * script when migrating up; its Down step is empty, so rolling it back leaves the data unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20260528213605_Fix_HiddenValues_Settings_In_Table_Formatting")]
public partial class Fix_HiddenValues_Settings_In_Table_Formatting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The script path is relative, and ExecuteSqlFile decides how that path and the false flag
        // are handled.
        migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/fix_hidden_values_settings_in_table_formatting.sql", false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
