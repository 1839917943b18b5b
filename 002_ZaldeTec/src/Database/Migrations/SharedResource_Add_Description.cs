/*
 * EF Core migration that adds a nullable text column named Description to the SharedResources
 * table when applied, and drops it when rolled back, so Up and Down undo each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
	/// <inheritdoc />
	[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250710145943_SharedResource_Add_Description")]
    public partial class SharedResource_Add_Description : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default value, and existing rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "SharedResources",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes any stored descriptions, and reapplying Up does not
            // bring them back.
            migrationBuilder.DropColumn(
                name: "Description",
                table: "SharedResources");
        }
    }
}
