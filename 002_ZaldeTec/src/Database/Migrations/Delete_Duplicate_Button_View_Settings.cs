/*
 * An Entity Framework Core migration whose upgrade loads a SQL script from disk and runs it
 * against the database.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable


namespace ZaldeTec.Database.Migrations
{
	[DbContext(typeof(ZaldeTecDatabaseContext))]
	[Migration("20250806150301_Delete_Duplicate_Button_View_Settings")]
	public partial class Delete_Duplicate_Button_View_Settings : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The path is resolved from the application's base directory, so the script must be
			// deployed beside the binaries; File.ReadAllText throws if it is missing, aborting the
			// migration.
			var path = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/delete_duplicate_button_view_settings.sql");
			var script = File.ReadAllText(path);
			migrationBuilder.Sql(script);
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
		}
	}
}
