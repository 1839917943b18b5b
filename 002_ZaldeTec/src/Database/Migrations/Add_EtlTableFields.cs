/*
 * Reshapes the PostgreSQL table DataSetFields through the Npgsql provider: the column pointing at
 * the parent row in DataSets is renamed from DataSetId to EtlTableId, with its index and foreign
 * key renamed to match, and Id stops being an identity column and instead takes its default from a
 * new sequence named EtlTableFieldSequence. Up seeds that sequence from the existing Ids before
 * switching the default, so new rows keep getting unused keys. Down undoes the same steps and
 * restores the identity column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250630132755_Add_EtlTableFields")]
    public partial class Add_EtlTableFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint name embeds the column name, so it is dropped here and re-created at
            // the end under the new name, still referencing DataSets.Id.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSets_DataSetId",
                table: "DataSetFields");

            migrationBuilder.RenameColumn(
                name: "DataSetId",
                table: "DataSetFields",
                newName: "EtlTableId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_DataSetId",
                table: "DataSetFields",
                newName: "IX_DataSetFields_EtlTableId");

            // The sequence is created before the SQL below positions it and before Id's default
            // points at it.
            migrationBuilder.CreateSequence(
                name: "EtlTableFieldSequence");

            // setval with true marks the value as already used, so the next nextval returns one
            // more: a largest Id of 41 yields 42 next. On an empty table COALESCE gives 0, which
            // MINVALUE 0 permits, and the first key is 1.
            migrationBuilder.Sql(@"ALTER SEQUENCE ""EtlTableFieldSequence"" MINVALUE 0 START 0;
SELECT setval('""EtlTableFieldSequence""', COALESCE(MAX(all_ids.""Id""), 0), true)
FROM (SELECT ""Id"" FROM ""DataSetFields"") as all_ids;");

            // Removing the identity annotation drops Id's identity behaviour; new rows then get Id
            // from nextval on the sequence seeded above.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "DataSetFields",
                type: "integer",
                nullable: false,
                defaultValueSql: "nextval('\"EtlTableFieldSequence\"')",
                oldClrType: typeof(int),
                oldType: "integer")
                .OldAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            // Deleting a DataSets row still deletes its DataSetFields rows through ON DELETE
            // CASCADE.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSets_EtlTableId",
                table: "DataSetFields",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_DataSets_EtlTableId",
                table: "DataSetFields");

            migrationBuilder.DropSequence(
                name: "EtlTableFieldSequence");

            migrationBuilder.RenameColumn(
                name: "EtlTableId",
                table: "DataSetFields",
                newName: "DataSetId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFields_EtlTableId",
                table: "DataSetFields",
                newName: "IX_DataSetFields_DataSetId");

            // Restores identity generation on Id and removes the sequence-based default.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "DataSetFields",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValueSql: "nextval('\"EtlTableFieldSequence\"')")
                .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSets_DataSetId",
                table: "DataSetFields",
                column: "DataSetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
