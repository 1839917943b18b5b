/*
 * Replaces the two flat exploration metadata tables by dropping them and creating them again with
 * identical columns and a three-part primary key of organization, project and exploration ids.
 * Both drops run before either create, so the recreated tables can reuse the same names, and rows
 * that existed before the migration are not carried over.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
  [DbContext(typeof(ZaldeTecDatabaseContext))]
  [Migration("20251118150519_FixExplorationsFlatKeys")]
  public partial class FixExplorationsFlatKeys : Migration
  {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
      // Dropping instead of altering the table removes every existing row, so after Up both tables
      // start empty.
      migrationBuilder.DropTable(
          name: "t_meta_data_explorations_flat");

      migrationBuilder.DropTable(
          name: "t_meta_data_explorations_flat_indices");

      // Every column is non-nullable, and text is capped by its character varying size: folder_id
      // at 64 characters, the exploration, project and query names at 1024, and organization_name
      // at 4096.
      migrationBuilder.CreateTable(
          name: "t_meta_data_explorations_flat",
          columns: table => new
          {
            exploration_id = table.Column<Guid>(type: "uuid", nullable: false),
            folder_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
            exploration_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            organization_name = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: false),
            project_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            query_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            folder_order = table.Column<int>(type: "integer", nullable: false),
            exploration_order = table.Column<int>(type: "integer", nullable: false),
            project_id = table.Column<Guid>(type: "uuid", nullable: false),
            query_id = table.Column<Guid>(type: "uuid", nullable: false),
            organization_id = table.Column<Guid>(type: "uuid", nullable: false)
          },
          constraints: table =>
          {
            // With organization_id first in the key, its index can also serve lookups by
            // organization alone or by organization and project. The same exploration_id may
            // appear under different organization and project pairs.
            table.PrimaryKey("PK_t_meta_data_explorations_flat", x => new { x.organization_id, x.project_id, x.exploration_id });
          });

      // The column set matches the flat table exactly, so a row has the same shape in both tables;
      // only the table and key names differ.
      migrationBuilder.CreateTable(
          name: "t_meta_data_explorations_flat_indices",
          columns: table => new
          {
            exploration_id = table.Column<Guid>(type: "uuid", nullable: false),
            folder_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
            exploration_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            organization_name = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: false),
            project_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            query_name = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
            folder_order = table.Column<int>(type: "integer", nullable: false),
            exploration_order = table.Column<int>(type: "integer", nullable: false),
            project_id = table.Column<Guid>(type: "uuid", nullable: false),
            query_id = table.Column<Guid>(type: "uuid", nullable: false),
            organization_id = table.Column<Guid>(type: "uuid", nullable: false)
          },
          constraints: table =>
          {
            // Uses the same three-part key, so a given id triple identifies at most one row here
            // and at most one in the flat table.
            table.PrimaryKey("PK_t_meta_data_explorations_flat_indices", x => new { x.organization_id, x.project_id, x.exploration_id });
          });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
  }
}
