/*
 * An Entity Framework Core migration for PostgreSQL that moves the per-field data settings into a
 * new table of the same shape and adds per-item data settings with total-mode rows. Up drops the
 * KPI and pivot foreign keys to the old table, creates the new tables, copies every row across and
 * drops the old table. It then adds indexes, re-points the two foreign keys and runs a SQL script
 * from disk. Down undoes the moves in mirror order, copying the rows back before the new table is
 * dropped. In both directions, keys that reference a table must go before that table is dropped,
 * and rows must be copied before their source is dropped.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250407110724_Add_Totals_Mode_in_EF")]
    public partial class Add_Totals_Mode_in_EF : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys reference DashboardItemBaseDataSettings, which is dropped further
            // down, so they must be removed first or that drop would fail.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemKpiDataSettings_DashboardItemBaseDataSettings_~",
                table: "DashboardItemKpiDataSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemPivotDataSettings_DashboardItemBaseDataSetting~",
                table: "DashboardItemPivotDataSettings");

            // Each row belongs to one dashboard item, and deleting the item cascades to it.
            // Through the cascade key on TotalModeDataSettings, that delete also removes the
            // item's total-mode rows.
            migrationBuilder.CreateTable(
                name: "DashboardItemDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemDataSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardItemDataSettings_DashboardItems_DashboardItemId",
                        column: x => x.DashboardItemId,
                        principalTable: "DashboardItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Columns are declared in the same order as the old table, Id then
            // DashboardItemFieldId, because the copy below matches columns by position.
            migrationBuilder.CreateTable(
                name: "DashboardItemFieldBaseDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemFieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemFieldBaseDataSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardItemFieldBaseDataSettings_DashboardItemFields_Dash~",
                        column: x => x.DashboardItemFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The INSERT has no column list and uses SELECT *, so values map by position and the
            // old Id values are kept. An IdentityByDefault column accepts explicit values, and
            // kept Ids let the KPI and pivot rows, whose Id is their foreign key, find their
            // parent again.
            migrationBuilder.Sql(@"Insert into ""DashboardItemFieldBaseDataSettings"" Select * from ""DashboardItemBaseDataSettings"" " );
            // The table is dropped only after its rows are copied, and after the two foreign keys
            // that pointed at it are gone.
            migrationBuilder.DropTable("DashboardItemBaseDataSettings");


            migrationBuilder.CreateTable(
                name: "TotalModeDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemDataSettingsId = table.Column<int>(type: "integer", nullable: false),
                    Function = table.Column<int>(type: "integer", nullable: false),
                    ModeType = table.Column<int>(type: "integer", nullable: false),
                    DashboardItemFieldId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TotalModeDataSettings", x => x.Id);
                    // ModeType 0 requires a field reference and ModeType 1 forbids one, and any
                    // other ModeType matches neither branch. For example, ModeType = 1 with
                    // DashboardItemFieldId = 5 is rejected, and so is ModeType = 2 with any field
                    // value.
                    table.CheckConstraint("CHK_Total_Mode_TypeCheck", "(\"ModeType\" = 0 AND \"DashboardItemFieldId\" IS NOT NULL) OR (\"ModeType\" = 1 AND \"DashboardItemFieldId\" IS NULL)");
                    table.ForeignKey(
                        name: "FK_TotalModeDataSettings_DashboardItemDataSettings_DashboardIt~",
                        column: x => x.DashboardItemDataSettingsId,
                        principalTable: "DashboardItemDataSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so the builder's default NoAction applies. The
                    // database refuses to delete a DashboardItemFields row while a total-mode row
                    // still references it.
                    table.ForeignKey(
                        name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                        column: x => x.DashboardItemFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index foreign key columns on its own, so each new foreign key
            // column gets an index here to keep joins and cascade lookups fast.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemDataSettings_DashboardItemId",
                table: "DashboardItemDataSettings",
                column: "DashboardItemId");


            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemFieldBaseDataSettings_DashboardItemFieldId",
                table: "DashboardItemFieldBaseDataSettings",
                column: "DashboardItemFieldId");


            migrationBuilder.CreateIndex(
                name: "IX_TotalModeDataSettings_DashboardItemDataSettingsId",
                table: "TotalModeDataSettings",
                column: "DashboardItemDataSettingsId");

            migrationBuilder.CreateIndex(
                name: "IX_TotalModeDataSettings_DashboardItemFieldId",
                table: "TotalModeDataSettings",
                column: "DashboardItemFieldId");

            // The KPI settings Id column now points at the new table. Because Ids were kept in the
            // copy, existing rows still match, and deleting a field-base row cascades to its KPI
            // row.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemKpiDataSettings_DashboardItemFieldBaseDataSett~",
                table: "DashboardItemKpiDataSettings",
                column: "Id",
                principalTable: "DashboardItemFieldBaseDataSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The pivot settings get the same re-pointing and cascade as the KPI settings above.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemPivotDataSettings_DashboardItemFieldBaseDataSe~",
                table: "DashboardItemPivotDataSettings",
                column: "Id",
                principalTable: "DashboardItemFieldBaseDataSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The path is resolved against the application's base directory, so the script file
            // must ship with the build output. If it is missing, File.ReadAllText throws and the
            // migration cannot be built.
            var sqlPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_total_mod.sql");
            // The script runs last, after every table, index and key above exists, so it can refer
            // to all of them.
            migrationBuilder.Sql(File.ReadAllText(sqlPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These keys reference DashboardItemFieldBaseDataSettings, so they must go before that
            // table is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemKpiDataSettings_DashboardItemFieldBaseDataSett~",
                table: "DashboardItemKpiDataSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemPivotDataSettings_DashboardItemFieldBaseDataSe~",
                table: "DashboardItemPivotDataSettings");

            // The old table is recreated with the same column order as the new one, so the
            // positional copy back lines up.
            migrationBuilder.CreateTable(
                name: "DashboardItemBaseDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemFieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemBaseDataSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardItemBaseDataSettings_DashboardItemFields_Dashboard~",
                        column: x => x.DashboardItemFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            
            // The copy back has to run before the source table is dropped on the next line. The
            // original Id values carry over, as they do in Up.
            migrationBuilder.Sql(@"Insert into ""DashboardItemBaseDataSettings"" Select * from ""DashboardItemFieldBaseDataSettings"" " );
           
            migrationBuilder.DropTable("DashboardItemFieldBaseDataSettings");
            // TotalModeDataSettings goes before DashboardItemDataSettings because its foreign key
            // references that table. Down has no step that reverses the script run in Up, and the
            // rows in both dropped tables are lost.
            migrationBuilder.DropTable("TotalModeDataSettings");
            migrationBuilder.DropTable("DashboardItemDataSettings");

            // The index is recreated after the data is copied back, so it is built once over the
            // restored rows.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseDataSettings_DashboardItemFieldId",
                table: "DashboardItemBaseDataSettings",
                column: "DashboardItemFieldId");

            // The KPI and pivot keys are restored to the old table with the same cascade rule they
            // had before Up ran.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemKpiDataSettings_DashboardItemBaseDataSettings_~",
                table: "DashboardItemKpiDataSettings",
                column: "Id",
                principalTable: "DashboardItemBaseDataSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemPivotDataSettings_DashboardItemBaseDataSetting~",
                table: "DashboardItemPivotDataSettings",
                column: "Id",
                principalTable: "DashboardItemBaseDataSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
