/*
 * Migration that turns the AspNetUsers inactive flag into an active flag, renaming the column and
 * inverting every stored value; Down reverses both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250618140908_ChangeUserActivityModel")]
public partial class ChangeUserActivityModel : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Rename first: the update below uses the new column name.
        migrationBuilder.RenameColumn("Inactive", "AspNetUsers", "IsActive");

        // Negation keeps meaning: Inactive true becomes IsActive false.
        migrationBuilder.Sql("UPDATE \"AspNetUsers\" SET \"IsActive\" = not \"IsActive\"", suppressTransaction: false);
    }

    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.RenameColumn("IsActive", "AspNetUsers", "Inactive");

        // Negating again restores the original values.
        migrationBuilder.Sql("UPDATE \"AspNetUsers\" SET \"Inactive\" = not \"Inactive\"", suppressTransaction: false);
    }
}
