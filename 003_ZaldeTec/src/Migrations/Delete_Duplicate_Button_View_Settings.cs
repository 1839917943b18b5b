/*
 * Entity Framework Core migration that runs a SQL script read from disk when applied; rolling it
 * back does nothing.
 */
#pragma warning disable 1591

namespace ZaldeTec.Migrations
{
    using System;
    using System.IO;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.DatabaseContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250806150301_Delete_Duplicate_Button_View_Settings")]
    public partial class Delete_Duplicate_Button_View_Settings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved from the app's base directory, so the script must be copied to
            // the build output or ReadAllText throws.
            string filePath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/delete_duplicate_button_view_settings.sql");
            migrationBuilder.Sql(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Empty, so reverting undoes none of the script's changes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
#pragma warning restore 1591
