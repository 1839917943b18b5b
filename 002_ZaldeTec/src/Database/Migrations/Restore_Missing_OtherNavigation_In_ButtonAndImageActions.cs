/*
 * EF Core migration whose Up runs two SQL scripts from the Migrations/Sql/DataFix folder, one for
 * button actions and one for image actions. Down is empty, so rolling back this migration leaves
 * the rows as the scripts changed them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260327080916_Restore_Missing_OtherNavigation_In_ButtonAndImageActions")]
    public partial class Restore_Missing_OtherNavigation_In_ButtonAndImageActions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The button-action script runs first, before the image-action script.
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataFix/restore_missing_other_navigation_in_button_actions.sql", false);

            // The image-action script runs second, with the same false argument as the first.
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataFix/restore_missing_other_navigation_in_image_actions.sql", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
