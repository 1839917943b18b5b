/*
 * EF Core migration that clears the titles of fields tied to measures flagged IsSimple, then makes
 * the IsSimple column nullable while keeping it. Down adds IsSimple back as a non-null boolean
 * defaulting to false.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904224810_RemoveIsSimpleFromDashboardItemMeasures")]
    public partial class RemoveIsSimpleFromDashboardItemMeasures : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Uses the PostgreSQL UPDATE ... FROM form to join each field to its measure through
            // DashboardItemMeasureId. Only fields whose measure has IsSimple = true lose their
            // Title; all other fields keep theirs.
            migrationBuilder.Sql(
                """
                    update "DashboardItemFields"
                    set "Title" = NULL
                    from "DashboardItemMeasures"
                    where "DashboardItemFields"."DashboardItemMeasureId" = "DashboardItemMeasures"."Id"
                      and "DashboardItemMeasures"."IsSimple" = true;
                """);
            // On change la colonne en nullable au lieu de la supprimer
            migrationBuilder.Sql("ALTER TABLE \"DashboardItemMeasures\" ALTER COLUMN \"IsSimple\" DROP NOT NULL;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSimple",
                table: "DashboardItemMeasures",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }
    }
}
