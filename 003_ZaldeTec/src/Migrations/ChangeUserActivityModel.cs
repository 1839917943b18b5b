/*
 * Renames the AspNetUsers Inactive column to IsActive and inverts every stored value so each
 * user's state keeps its meaning; Down undoes both steps.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250618140908_ChangeUserActivityModel")]
    public partial class ChangeUserActivityModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
               name: "Inactive",
               table: "AspNetUsers",
               newName: "IsActive");
            // The rename runs first because this statement names the new column; negating turns a
            // user stored as Inactive = true into IsActive = false.
            migrationBuilder.Sql(
                """
                UPDATE "AspNetUsers" SET "IsActive" = not "IsActive"
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
               name: "IsActive",
               table: "AspNetUsers",
               newName: "Inactive");
            // Negating again after the rename back restores the values stored before Up ran.
            migrationBuilder.Sql(
                """
                UPDATE "AspNetUsers" SET "Inactive" = not "Inactive"
                """);
        }
    }
}
