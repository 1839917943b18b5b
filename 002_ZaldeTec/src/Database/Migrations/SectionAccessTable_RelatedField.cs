/*
 * Schema migration that lets each section access table point to one data set field, and lets
 * section access table fields be flagged as the reduction field. Up adds both columns, then
 * indexes and constrains the new reference. It then uses raw SQL for a partial unique index on the
 * flag. Down drops the foreign key, its index and both columns, then the raw index.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250723131554_SectionAccessTable_RelatedField")]
    public partial class SectionAccessTable_RelatedField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and need no backfill.
            migrationBuilder.AddColumn<int>(
                name: "RelatedDataSetFieldId",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);

            // The false default fills existing rows, which lets the column be non-nullable and
            // keeps those rows out of the partial index below.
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

            // NoAction makes the database reject deleting a data set field that is still
            // referenced here, instead of cascading.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTables_DataSetFields_RelatedDataSetFieldId",
                table: "SectionAccessTables",
                column: "RelatedDataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // Only rows flagged true are indexed, so each EtlTableId may have one reduction field.
            // A second true row for the same id fails, while false rows are unlimited.
            migrationBuilder.Sql(
                "\n                create unique index Unique_EtlTableId_IsReductionField_True" +
                "\n                on \"SectionAccessTableFields\" (\"EtlTableId\")" +
                "\n                where \"IsReductionField\" = true;" +
                "\n            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because its column is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTables_DataSetFields_RelatedDataSetFieldId",
                table: "SectionAccessTables");

            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTables_RelatedDataSetFieldId",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "RelatedDataSetFieldId",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "IsReductionField",
                table: "SectionAccessTableFields");

            // Raw SQL, matching the raw statement that created this index in Up.
            migrationBuilder.Sql(
                "drop index Unique_EtlTableId_IsReductionField_True;");
        }
    }
}
#pragma warning restore CA1861 // Avoid constant arrays as arguments
