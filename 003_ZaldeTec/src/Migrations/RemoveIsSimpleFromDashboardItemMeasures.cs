/*
 * Entity Framework Core migration that clears the titles of fields linked to simple measures and
 * then makes the IsSimple flag nullable while keeping its column and values; Down adds a
 * non-nullable IsSimple column.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904224810_RemoveIsSimpleFromDashboardItemMeasures")]
    public partial class RemoveIsSimpleFromDashboardItemMeasures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This runs before the column change and reads IsSimple to find which fields to clear.
            // Measures whose IsSimple is false are left alone, and fields with no measure never
            // match the join.
            migrationBuilder.Sql(
                """
                    update "DashboardItemFields"
                    set "Title" = NULL
                    from "DashboardItemMeasures"
                    where "DashboardItemFields"."DashboardItemMeasureId" = "DashboardItemMeasures"."Id"
                      and "DashboardItemMeasures"."IsSimple" = true;
                """);
            // Изменяем столбец isSimple, сохраняя данные.
            migrationBuilder.Sql("ALTER TABLE \"DashboardItemMeasures\" ALTER COLUMN \"IsSimple\" DROP NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive false here, and the titles cleared in Up are not restored.
            migrationBuilder.AddColumn<bool>(
                name: "IsSimple",
                table: "DashboardItemMeasures",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }
    }
}
