/*
 * Replaces the nullable RelatedDataSetFieldId column on SectionAccessTables and the
 * IsReductionField flag on SectionAccessTableFields with a separate
 * SectionAccessTableRelationships table. Up creates the table with its keys and indexes, copies
 * existing links into it with raw SQL, and only then removes the old foreign key, index and
 * columns, because the copy reads them. Down drops the new table and re-adds the old schema but
 * copies no rows back, so restored columns hold null and false.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250922114049_Add_SectionAccessTableRelationships")]
    public partial class Add_SectionAccessTableRelationships : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "SectionAccessTableRelationships",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SectionAccessTableId = table.Column<int>(type: "integer", nullable: false),
                    RelatedFieldId = table.Column<int>(type: "integer", nullable: false),
                    ReductionFieldId = table.Column<int>(type: "integer", nullable: false),
                    ReductionFieldPosition = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // All three foreign keys cascade, so deleting a data set field, a section
                    // access table field or a section access table also deletes its relationship
                    // rows.
                    table.PrimaryKey("PK_SectionAccessTableRelationships", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SectionAccessTableRelationships_DataSetFields_RelatedFieldId",
                        column: x => x.RelatedFieldId,
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The names ending in "~" are shortened to fit PostgreSQL's 63-character
                    // identifier limit.
                    table.ForeignKey(
                        name: "FK_SectionAccessTableRelationships_SectionAccessTableFields_Re~",
                        column: x => x.ReductionFieldId,
                        principalTable: "SectionAccessTableFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SectionAccessTableRelationships_SectionAccessTables_Section~",
                        column: x => x.SectionAccessTableId,
                        principalTable: "SectionAccessTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableRelationships_ReductionFieldId",
                table: "SectionAccessTableRelationships",
                column: "ReductionFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableRelationships_RelatedFieldId",
                table: "SectionAccessTableRelationships",
                column: "RelatedFieldId");

            // Unique, so each section access table has at most one relationship row; if the copy
            // below finds two flagged fields for one table, this index rejects the insert and the
            // migration fails.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableRelationships_SectionAccessTableId",
                table: "SectionAccessTableRelationships",
                column: "SectionAccessTableId",
                unique: true);

            // Copies one row per section access table that has a related field and a flagged
            // reduction field. The left join acts as an inner join here, since unmatched rows have
            // a null flag and fail the filter. For example, table 5 with RelatedDataSetFieldId 12
            // and flagged field 40 gives the row (5, 12, 40, 0). Tables lacking either value get
            // no row, and every copied row has position 0.
            migrationBuilder.Sql(@"
                insert into ""SectionAccessTableRelationships""
                    (""SectionAccessTableId"", ""RelatedFieldId"", ""ReductionFieldId"", ""ReductionFieldPosition"")
                select sac.""Id"", ""RelatedDataSetFieldId"", sacf.""Id"", 0
                from ""SectionAccessTables"" sac
                         left join ""SectionAccessTableFields"" sacf
                                   on sac.""Id"" = sacf.""EtlTableId""
                where sac.""RelatedDataSetFieldId"" is not null
                  and sacf.""IsReductionField"";");

            // The foreign key and index must go before their column can be dropped, and all three
            // drops must follow the copy above.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTables_DataSetFields_RelatedDataSetFieldId",
                table: "SectionAccessTables");

            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTables_RelatedDataSetFieldId",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "RelatedDataSetFieldId",
                table: "SectionAccessTables");

            // Dropped after the copy, which uses this flag to pick the reduction field.
            migrationBuilder.DropColumn(
                name: "IsReductionField",
                table: "SectionAccessTableFields");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table first discards every relationship row, including ones copied
            // during Up.
            migrationBuilder.DropTable(
                name: "SectionAccessTableRelationships");

            // Nullable so the column can be re-added to tables that already hold rows.
            migrationBuilder.AddColumn<int>(
                name: "RelatedDataSetFieldId",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);

            // The false default fills existing rows, so no field is marked as a reduction field
            // after rollback.
            migrationBuilder.AddColumn<bool>(
                name: "IsReductionField",
                table: "SectionAccessTableFields",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTables_RelatedDataSetFieldId",
                table: "SectionAccessTables",
                column: "RelatedDataSetFieldId");

            // Restored with NoAction, unlike the cascading keys on the dropped table.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTables_DataSetFields_RelatedDataSetFieldId",
                table: "SectionAccessTables",
                column: "RelatedDataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
