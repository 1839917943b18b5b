/*
 * Reverses the single-table layout of field rows by splitting them back into two tables that share
 * one id sequence. The existing EtlTableFields table is renamed to SectionAccessTableFields and
 * keeps its rows, while a new, empty DataSetFields table is created. The steps must run in this
 * order: foreign keys pointing at the old table come off first, then its primary key and the two
 * columns used to tell the row kinds apart. After the rename, the id columns of both tables draw
 * from EtlTableFieldSequence. Finally, each dependent table's references are re-pointed, mostly at
 * DataSetFields.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class EtlTableFieldToTPH : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys that reference EtlTableFields.Id are removed first, because
            // PostgreSQL will not drop the primary key below while constraints still depend on it.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemDimensions_EtlTableFields_DataSetFieldId",
                table: "DashboardItemDimensions");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFieldMetaInformations_EtlTableFields_EtlTableFieldId",
                table: "DataSetFieldMetaInformations");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetLoadSchedulers_EtlTableFields_IncrementalFieldId",
                table: "DataSetLoadSchedulers");

            migrationBuilder.DropForeignKey(
                name: "FK_DimensionFilters_EtlTableFields_DataSetFieldId",
                table: "DimensionFilters");

            // This is the one dropped constraint that goes the other way, from EtlTableFields to
            // EtlTables. It is re-created later under the renamed table's name, so the constraint
            // name matches the table again.
            migrationBuilder.DropForeignKey(
                name: "FK_EtlTableFields_EtlTables_EtlTableId",
                table: "EtlTableFields");

            migrationBuilder.DropForeignKey(
                name: "FK_ExpressionFieldReferences_EtlTableFields_DataSetFieldId",
                table: "ExpressionFieldReferences");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationships_EtlTableFields_LeftFieldId",
                table: "ModelRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationships_EtlTableFields_RightFieldId",
                table: "ModelRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsRaw_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsRaw");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsRaw_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsRaw");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadow_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsShadow");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadow_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsShadow");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsShadowPreview");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsShadowPreview");

            // Names ending in "~" are identifiers shortened to PostgreSQL's 63-character limit.
            // For example, the full name would end in "ReductionFieldId" and run to 66 characters.
            // The drop only works if the string matches the stored name exactly.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTableFields_ReductionFie~",
                table: "SectionAccessTableRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTableFields_RelatedField~",
                table: "SectionAccessTableRelationships");

            // The key is dropped by its old name so it can be added back under the renamed table's
            // name once the rename is done.
            migrationBuilder.DropPrimaryKey(
                name: "PK_EtlTableFields",
                table: "EtlTableFields");

            // Discriminator and FieldType only served to tell row kinds apart in the shared table.
            // Dropping them throws away their values. DataSetFields gets its own FieldType column
            // below, but the new table starts empty.
            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "EtlTableFields");

            migrationBuilder.DropColumn(
                name: "FieldType",
                table: "EtlTableFields");

            // The existing rows, including their Id values, stay in the renamed table, so they all
            // become SectionAccessTableFields rows.
            migrationBuilder.RenameTable(
                name: "EtlTableFields",
                newName: "SectionAccessTableFields");

            // Renaming a table does not rename its index, so the index gets its own rename to
            // follow the new table's naming.
            migrationBuilder.RenameIndex(
                name: "IX_EtlTableFields_EtlTableId",
                table: "SectionAccessTableFields",
                newName: "IX_SectionAccessTableFields_EtlTableId");

            // The sequence must exist before any column default calls nextval on it. Both
            // SectionAccessTableFields.Id and DataSetFields.Id take their values from it, so a
            // value handed to one table is not handed to the other.
            migrationBuilder.CreateSequence(
                name: "EtlTableFieldSequence");

            // This removes the identity generation (OldAnnotation records that the column used
            // IdentityByDefaultColumn) and uses the shared sequence as the default instead. The
            // column stays a non-null integer.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "SectionAccessTableFields",
                type: "integer",
                nullable: false,
                defaultValueSql: "nextval('\"EtlTableFieldSequence\"')",
                oldClrType: typeof(int),
                oldType: "integer")
                .OldAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            // With the table renamed and its ids sequence-backed, the primary key is restored
            // under the new name, so the foreign keys added later have a target.
            migrationBuilder.AddPrimaryKey(
                name: "PK_SectionAccessTableFields",
                table: "SectionAccessTableFields",
                column: "Id");

            // The table is created with no rows. Its Id default uses the same sequence as
            // SectionAccessTableFields, and EtlTableId is required, so every row must belong to an
            // EtlTables row.
            migrationBuilder.CreateTable(
                name: "DataSetFields",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"EtlTableFieldSequence\"')"),
                    FieldType = table.Column<int>(type: "integer", nullable: false),
                    OriginalFieldName = table.Column<string>(type: "text", nullable: true),
                    AvailabilityType = table.Column<string>(type: "text", nullable: true),
                    DataType = table.Column<int>(type: "integer", nullable: false),
                    EtlTableId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The key is declared inline here because the foreign keys added after this
                    // call need DataSetFields.Id to be a primary key.
                    table.PrimaryKey("PK_DataSetFields", x => x.Id);
                    // Deleting an EtlTables row also deletes its DataSetFields rows.
                    table.ForeignKey(
                        name: "FK_DataSetFields_EtlTables_EtlTableId",
                        column: x => x.EtlTableId,
                        principalTable: "EtlTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index on EtlTableId speeds up lookups by the foreign key, including the cascade
            // from EtlTables.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetFields_EtlTableId",
                table: "DataSetFields",
                column: "EtlTableId");

            // Unlike most of the references below, deleting a DataSetFields row here sets
            // DashboardItemDimensions.DataSetFieldId to null rather than deleting the dimension
            // row.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemDimensions_DataSetFields_DataSetFieldId",
                table: "DashboardItemDimensions",
                column: "DataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // No onDelete is given, so EF uses its default of no action. Deleting a DataSetFields
            // row that a scheduler still names as IncrementalFieldId is then rejected.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSetFields_IncrementalFieldId",
                table: "DataSetLoadSchedulers",
                column: "IncrementalFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id");

            // From here down, each reference to DataSetFields cascades, so deleting a field also
            // deletes the filters, expression references and relationships that point at it.
            migrationBuilder.AddForeignKey(
                name: "FK_DimensionFilters_DataSetFields_DataSetFieldId",
                table: "DimensionFilters",
                column: "DataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExpressionFieldReferences_DataSetFields_DataSetFieldId",
                table: "ExpressionFieldReferences",
                column: "DataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationships_DataSetFields_LeftFieldId",
                table: "ModelRelationships",
                column: "LeftFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationships_DataSetFields_RightFieldId",
                table: "ModelRelationships",
                column: "RightFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsRaw_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsRaw",
                column: "LeftFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsRaw_DataSetFields_RightFieldId",
                table: "ModelRelationshipsRaw",
                column: "RightFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadow_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsShadow",
                column: "LeftFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadow_DataSetFields_RightFieldId",
                table: "ModelRelationshipsShadow",
                column: "RightFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "LeftFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_DataSetFields_RightFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "RightFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This restores the EtlTables reference that was dropped from the old table, now under
            // the SectionAccessTableFields name. Deleting a table still cascades to its fields.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableFields_EtlTables_EtlTableId",
                table: "SectionAccessTableFields",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // RelatedFieldId now points at DataSetFields, while ReductionFieldId in the same table
            // points at SectionAccessTableFields. The two columns of a relationship row therefore
            // reference different tables.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_DataSetFields_RelatedFieldId",
                table: "SectionAccessTableRelationships",
                column: "RelatedFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This is the only re-added reference that targets SectionAccessTableFields. Its name
            // is again shortened to the 63-character limit, so any later migration must use this
            // exact string.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_SectionAccessTableFields_Re~",
                table: "SectionAccessTableRelationships",
                column: "ReductionFieldId",
                principalTable: "SectionAccessTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
