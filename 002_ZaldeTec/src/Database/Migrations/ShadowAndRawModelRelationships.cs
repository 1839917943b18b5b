/*
 * Adds three relationship tables to PostgreSQL: a raw table, a shadow preview table and a shadow
 * table, plus a table recording shadow table metadata. All three relationship tables draw their Id
 * defaults from one shared sequence, so Ids handed out this way do not collide across them. After
 * the tables and indexes exist, the existing ModelRelationships rows are copied into the raw
 * table. The steps depend on their order: the sequence comes before the tables that call it,
 * ShadowTablesInfo comes before the table that references it, and the copy comes last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250716075510_ShadowAndRawModelRelationships")]
    public partial class ShadowAndRawModelRelationships : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sequence must exist before any table whose Id default calls nextval on it; the
            // three relationship tables below then share one counter, so Ids 1, 2, 3 may land in
            // three different tables.
            migrationBuilder.CreateSequence(
                name: "ModelRelationshipBaseSequence");

            // Unlike the two shadow tables, this table keeps the ModelRelationshipType column and
            // has no check constraint comparing the two field ids.
            migrationBuilder.CreateTable(
                name: "ModelRelationshipsRaw",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ModelRelationshipBaseSequence\"')"),
                    ApplicationId = table.Column<int>(type: "integer", nullable: false),
                    LeftFieldId = table.Column<int>(type: "integer", nullable: false),
                    RightFieldId = table.Column<int>(type: "integer", nullable: false),
                    ModelRelationshipType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Ids come from the shared sequence and not from an identity column, so an
                    // insert that omits Id gets nextval and an insert that supplies Id skips the
                    // sequence.
                    table.PrimaryKey("PK_ModelRelationshipsRaw", x => x.Id);
                    // Cascade means that deleting an application also deletes its raw relationship
                    // rows.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsRaw_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Both field foreign keys cascade, so deleting a DataSetFields row removes
                    // every raw relationship that uses it on either side.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsRaw_DataSetFields_LeftFieldId",
                        column: x => x.LeftFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsRaw_DataSetFields_RightFieldId",
                        column: x => x.RightFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same columns as the shadow table except ShadowTableId, with the same self-reference
            // check.
            migrationBuilder.CreateTable(
                name: "ModelRelationshipsShadowPreview",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ModelRelationshipBaseSequence\"')"),
                    ApplicationId = table.Column<int>(type: "integer", nullable: false),
                    LeftFieldId = table.Column<int>(type: "integer", nullable: false),
                    RightFieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The quoted sequence name inside nextval keeps its mixed case, because
                    // PostgreSQL folds unquoted identifiers to lower case.
                    table.PrimaryKey("PK_ModelRelationshipsShadowPreview", x => x.Id);
                    // Rejects a row that links a field to itself, for example LeftFieldId 7 with
                    // RightFieldId 7; 7 with 8 passes.
                    table.CheckConstraint("CHK_Difference_LfId_And_RfId_Check_Shadow_Preview", "\"LeftFieldId\" != \"RightFieldId\"");
                    // Deleting an application removes its preview rows.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadowPreview_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The left-field and right-field keys both cascade, so removing a field clears
                    // preview rows on either side.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadowPreview_DataSetFields_LeftFieldId",
                        column: x => x.LeftFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadowPreview_DataSetFields_RightFieldId",
                        column: x => x.RightFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created before ModelRelationshipsShadow, whose foreign key needs this principal
            // table to exist already.
            migrationBuilder.CreateTable(
                name: "ShadowTablesInfo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TableName = table.Column<string>(type: "text", nullable: false),
                    SchemaName = table.Column<string>(type: "text", nullable: false),
                    Definition = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike the relationship tables, Id here is an identity column generated by
                    // default, so it does not use the shared sequence.
                    table.PrimaryKey("PK_ShadowTablesInfo", x => x.Id);
                });

            // Each row links two fields of an application and also points at one ShadowTablesInfo
            // entry.
            migrationBuilder.CreateTable(
                name: "ModelRelationshipsShadow",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ModelRelationshipBaseSequence\"')"),
                    ApplicationId = table.Column<int>(type: "integer", nullable: false),
                    LeftFieldId = table.Column<int>(type: "integer", nullable: false),
                    RightFieldId = table.Column<int>(type: "integer", nullable: false),
                    ShadowTableId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The Id default comes from the same sequence as the raw and preview tables.
                    table.PrimaryKey("PK_ModelRelationshipsShadow", x => x.Id);
                    // Same self-link rule as the preview table, under its own constraint name.
                    table.CheckConstraint("CHK_Difference_LfId_And_RfId_Check_Shadow", "\"LeftFieldId\" != \"RightFieldId\"");
                    // Cascade from Applications removes shadow rows when their application is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadow_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a field referenced as the left side removes the shadow row.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadow_DataSetFields_LeftFieldId",
                        column: x => x.LeftFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a field referenced as the right side also removes the shadow row.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadow_DataSetFields_RightFieldId",
                        column: x => x.RightFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a ShadowTablesInfo row while a shadow relationship
                    // still points at it, so that row has to be deleted first.
                    table.ForeignKey(
                        name: "FK_ModelRelationshipsShadow_ShadowTablesInfo_ShadowTableId",
                        column: x => x.ShadowTableId,
                        principalTable: "ShadowTablesInfo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each application can hold a given ordered field pair only once; (1, 5, 9) and (1, 9,
            // 5) are distinct, because column order counts.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsRaw_AppId_LfId_RfId",
                table: "ModelRelationshipsRaw",
                columns: new[] { "ApplicationId", "LeftFieldId", "RightFieldId" },
                unique: true);

            // Single-column indexes on each foreign key column support lookups by that key and the
            // cascading deletes.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsRaw_ApplicationId",
                table: "ModelRelationshipsRaw",
                column: "ApplicationId");

            // Covers lookups and cascades from DataSetFields through the left side.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsRaw_LeftFieldId",
                table: "ModelRelationshipsRaw",
                column: "LeftFieldId");

            // Covers lookups and cascades from DataSetFields through the right side.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsRaw_RightFieldId",
                table: "ModelRelationshipsRaw",
                column: "RightFieldId");

            // Gives the shadow table the same per-application uniqueness of ordered pairs as the
            // raw table.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadow_AppId_LfId_RfId",
                table: "ModelRelationshipsShadow",
                columns: new[] { "ApplicationId", "LeftFieldId", "RightFieldId" },
                unique: true);

            // Index on the shadow table's application key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadow_ApplicationId",
                table: "ModelRelationshipsShadow",
                column: "ApplicationId");

            // Index on the shadow table's left field key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadow_LeftFieldId",
                table: "ModelRelationshipsShadow",
                column: "LeftFieldId");

            // Index on the shadow table's right field key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadow_RightFieldId",
                table: "ModelRelationshipsShadow",
                column: "RightFieldId");

            // Unique on ShadowTableId, so each ShadowTablesInfo row can back at most one shadow
            // relationship, which makes the link one-to-one.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadow_ShadowTableId",
                table: "ModelRelationshipsShadow",
                column: "ShadowTableId",
                unique: true);

            // Gives the preview table the same per-application uniqueness of ordered pairs.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadowPreview_AppId_LfId_RfId",
                table: "ModelRelationshipsShadowPreview",
                columns: new[] { "ApplicationId", "LeftFieldId", "RightFieldId" },
                unique: true);

            // Index on the preview table's application key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadowPreview_ApplicationId",
                table: "ModelRelationshipsShadowPreview",
                column: "ApplicationId");

            // Index on the preview table's left field key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadowPreview_LeftFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "LeftFieldId");

            // Index on the preview table's right field key.
            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationshipsShadowPreview_RightFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "RightFieldId");

            // Copies every ModelRelationships row without its Id, so each copy takes a fresh
            // sequence value. Because this runs after the unique index and foreign keys exist, a
            // duplicate triple or a dangling id in the source fails the statement. The source
            // table itself is left in place.
            migrationBuilder.Sql(@"INSERT INTO ""ModelRelationshipsRaw"" (""ApplicationId"", ""LeftFieldId"", ""RightFieldId"", ""ModelRelationshipType"") SELECT ""ApplicationId"", ""LeftFieldId"", ""RightFieldId"", ""ModelRelationshipType"" FROM ""ModelRelationships""");
        }
    }
}
