/*
 * Merges the separate SectionAccessTableFields and DataSetFields tables into one EtlTableFields
 * table for table-per-hierarchy mapping, with a Discriminator column telling the two row kinds
 * apart. Up first drops every foreign key pointing at either table, then renames the section
 * access table, switches its Id to an identity column, and adds the new columns. It then tags the
 * existing rows, copies the data set field rows in with their Ids unchanged, and moves the
 * identity sequence past the highest Id. Finally it drops the old table and sequence and
 * re-creates each foreign key against EtlTableFields.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251030142443_EtlTableFieldToTPH")]
    public partial class EtlTableFieldToTPH : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These foreign keys are dropped up front because PostgreSQL refuses to drop a primary
            // key or table that other constraints still depend on. Each one is re-added further
            // down under an EtlTableFields name.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemDimensions_DataSetFields_DataSetFieldId",
                table: "DashboardItemDimensions");

            // Raw SQL with "if exists" lets this step succeed whether or not the scheduler
            // constraint is present, where DropForeignKey would fail on a missing constraint.
            migrationBuilder.Sql("alter table \"DataSetLoadSchedulers\" drop constraint if exists \"FK_DataSetLoadSchedulers_DataSetFields_IncrementalFieldId\";");


            migrationBuilder.DropForeignKey(
                name: "FK_DimensionFilters_DataSetFields_DataSetFieldId",
                table: "DimensionFilters");

            migrationBuilder.DropForeignKey(
                name: "FK_ExpressionFieldReferences_DataSetFields_DataSetFieldId",
                table: "ExpressionFieldReferences");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationships_DataSetFields_LeftFieldId",
                table: "ModelRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationships_DataSetFields_RightFieldId",
                table: "ModelRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsRaw_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsRaw");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsRaw_DataSetFields_RightFieldId",
                table: "ModelRelationshipsRaw");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadow_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsShadow");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadow_DataSetFields_RightFieldId",
                table: "ModelRelationshipsShadow");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_DataSetFields_LeftFieldId",
                table: "ModelRelationshipsShadowPreview");

            migrationBuilder.DropForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_DataSetFields_RightFieldId",
                table: "ModelRelationshipsShadowPreview");

            // This foreign key on the renamed table itself is re-created as
            // FK_EtlTableFields_EtlTables_EtlTableId after the rename.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableFields_EtlTables_EtlTableId",
                table: "SectionAccessTableFields");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_DataSetFields_RelatedFieldId",
                table: "SectionAccessTableRelationships");

            // Names ending in "~" are shortened to fit PostgreSQL's 63-character identifier limit
            // and must match the stored name exactly.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_SectionAccessTableFields_Re~",
                table: "SectionAccessTableRelationships");

            migrationBuilder.DropPrimaryKey(
                name: "PK_SectionAccessTableFields",
                table: "SectionAccessTableFields");

            migrationBuilder.RenameTable(
                name: "SectionAccessTableFields",
                newName: "EtlTableFields");

            migrationBuilder.RenameIndex(
                name: "IX_SectionAccessTableFields_EtlTableId",
                table: "EtlTableFields",
                newName: "IX_EtlTableFields_EtlTableId");

            // This removes the nextval default on the shared sequence and makes Id an identity
            // column generated "by default". Unlike "always", that mode still accepts explicit
            // values, which the Id-preserving insert below depends on.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "EtlTableFields",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValueSql: "nextval('\"EtlTableFieldSequence\"')")
                .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);



            // The non-null column needs a default so existing rows can receive it. The empty value
            // is overwritten right after, and the 34-character limit bounds the class names stored
            // here.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "EtlTableFields",
                type: "character varying(34)",
                maxLength: 34,
                nullable: false,
                defaultValue: "");

            // FieldType is nullable because section access rows have no value for it. Only the
            // copied data set field rows fill it.
            migrationBuilder.AddColumn<int>(
                name: "FieldType",
                table: "EtlTableFields",
                type: "integer",
                nullable: true);

            // The key is in place before the copy, so a DataSetFields Id equal to an existing
            // section access Id makes the insert fail rather than create a duplicate.
            migrationBuilder.AddPrimaryKey(
                name: "PK_EtlTableFields",
                table: "EtlTableFields",
                column: "Id");

            // This must run before the insert, so that only rows from the renamed table get the
            // SectionAccessTableField tag.
            migrationBuilder.Sql("update \"EtlTableFields\" set \"Discriminator\" = 'SectionAccessTableField';");

            // Ids are copied unchanged so that the foreign key columns in dependent tables still
            // point at the same rows once the constraints are restored.
            migrationBuilder.Sql(
                @"insert into ""EtlTableFields"" (""Id"", ""EtlTableId"", ""FieldType"", ""ColumnName"", ""ColumnAlias"", ""DataType"", ""Discriminator"")
select ""Id"", ""EtlTableId"", ""FieldType"", ""ColumnName"", ""ColumnAlias"", ""DataType"", 'DataSetField'
from ""DataSetFields"";");

            // Explicit Ids in the insert do not advance the identity sequence, so it is set to the
            // current maximum with is_called true. For example, max Id 57 makes the next generated
            // Id 58. On an empty table coalesce yields 0 and the next Id is 1; minvalue 0 is
            // needed because an ascending sequence defaults to a minimum of 1, which would reject
            // setval to 0.
            migrationBuilder.Sql(@"alter sequence ""EtlTableFields_Id_seq"" minvalue 0 start 0;
select setval(pg_get_serial_sequence('""EtlTableFields""', 'Id'), (select coalesce(max(""Id""), 0) from ""EtlTableFields""), true);");

            // Dropped only after its rows have been copied into EtlTableFields.
            migrationBuilder.DropTable(
                name: "DataSetFields");

            // Safe to drop only after the Id default that called nextval on it was removed above.
            migrationBuilder.DropSequence(
                name: "EtlTableFieldSequence");


            // Schedulers whose IncrementalFieldId matches no surviving field are deleted so the
            // foreign key added below can be created. Rows with a null IncrementalFieldId are
            // kept, because NOT IN on a null evaluates to null rather than true.
            migrationBuilder.Sql(@$"delete
from ""DataSetLoadSchedulers"" DLS
where DLS.""IncrementalFieldId"" not in (select ETF.""Id"" from ""EtlTableFields"" ETF);");

            // SetNull keeps the dashboard item dimension when its field is deleted and only clears
            // the reference, unlike the cascading keys elsewhere.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemDimensions_EtlTableFields_DataSetFieldId",
                table: "DashboardItemDimensions",
                column: "DataSetFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);


            // This key was not among those dropped above. It cascades, so deleting a field also
            // deletes its meta information rows.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFieldMetaInformations_EtlTableFields_EtlTableFieldId",
                table: "DataSetFieldMetaInformations",
                column: "EtlTableFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // With no onDelete given, the action is NoAction, so deleting a field still referenced
            // as a scheduler's incremental field is rejected.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_EtlTableFields_IncrementalFieldId",
                table: "DataSetLoadSchedulers",
                column: "IncrementalFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DimensionFilters_EtlTableFields_DataSetFieldId",
                table: "DimensionFilters",
                column: "DataSetFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restores the link from each field row to its ETL table. Deleting a table deletes all
            // its fields of both discriminator kinds.
            migrationBuilder.AddForeignKey(
                name: "FK_EtlTableFields_EtlTables_EtlTableId",
                table: "EtlTableFields",
                column: "EtlTableId",
                principalTable: "EtlTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExpressionFieldReferences_EtlTableFields_DataSetFieldId",
                table: "ExpressionFieldReferences",
                column: "DataSetFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Both the left and right field keys of each relationship table cascade, so deleting a
            // field removes every relationship row that uses it on either side.
            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationships_EtlTableFields_LeftFieldId",
                table: "ModelRelationships",
                column: "LeftFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationships_EtlTableFields_RightFieldId",
                table: "ModelRelationships",
                column: "RightFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsRaw_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsRaw",
                column: "LeftFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsRaw_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsRaw",
                column: "RightFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadow_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsShadow",
                column: "LeftFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadow_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsShadow",
                column: "RightFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_EtlTableFields_LeftFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "LeftFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ModelRelationshipsShadowPreview_EtlTableFields_RightFieldId",
                table: "ModelRelationshipsShadowPreview",
                column: "RightFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Together with the next key, this replaces the dropped key to the old section access
            // field table and the one to DataSetFields, so reduction and related fields now both
            // resolve against EtlTableFields.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTableFields_ReductionFie~",
                table: "SectionAccessTableRelationships",
                column: "ReductionFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTableFields_RelatedField~",
                table: "SectionAccessTableRelationships",
                column: "RelatedFieldId",
                principalTable: "EtlTableFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
