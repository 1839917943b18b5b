/*
 * Moves the schema from DataSetId foreign-key columns to EtlTableId columns, and switches four
 * tables' Id columns from identity generation to explicit PostgreSQL sequences. Up runs in a fixed
 * order: it drops two foreign keys, renames the columns and indexes, creates each sequence and
 * advances it past the existing rows, points each Id default at its sequence, and then re-adds the
 * foreign keys under names that carry the new column. Down undoes these steps, renaming back to
 * DataSetId and restoring identity-by-default on the Id columns. The table names DataSets and
 * DataSetParameters are not changed in either direction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
[DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20250623085304_Add_EtlTables")]
public partial class Add_EtlTables : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key names contain the column name, so both keys are dropped here and
        // re-created at the end of Up under EtlTableId-based names once the columns are renamed.
        migrationBuilder.DropForeignKey(
            name: "FK_DataSetParameters_DataSets_DataSetId",
            table: "DataSetParameters");

        migrationBuilder.DropForeignKey(
            name: "FK_DataTransferJobInfos_DataSets_DataSetId",
            table: "DataTransferJobInfos");

        // DataTransferLogs gets its column renamed, but no foreign key or index on it is dropped,
        // renamed or re-added in this migration.
        migrationBuilder.RenameColumn(
            name: "DataSetId",
            table: "DataTransferLogs",
            newName: "EtlTableId");

        migrationBuilder.RenameColumn(
            name: "DataSetId",
            table: "DataTransferJobInfos",
            newName: "EtlTableId");

        // Index names also embed the column, so the two indexes are renamed to match; the index
        // contents are not rebuilt.
        migrationBuilder.RenameIndex(
            name: "IX_DataTransferJobInfos_DataSetId",
            table: "DataTransferJobInfos",
            newName: "IX_DataTransferJobInfos_EtlTableId");

        migrationBuilder.RenameColumn(
            name: "DataSetId",
            table: "DataSetParameters",
            newName: "EtlTableId");

        migrationBuilder.RenameIndex(
            name: "IX_DataSetParameters_DataSetId",
            table: "DataSetParameters",
            newName: "IX_DataSetParameters_EtlTableId");

        // Each of the four sequences is created first and then immediately aligned with the
        // existing data before any Id column starts drawing from it.
        migrationBuilder.CreateSequence(
            name: "BaseDataTransferJobInfoSequence");

        // The default minimum of an ascending PostgreSQL sequence is 1, so MINVALUE 0 is needed
        // for setval to accept 0 on an empty table. With is_called set to true, the next nextval
        // returns the stored value plus one. For example, a highest existing Id of 42 gives 43
        // next, and an empty table gives COALESCE 0 and then 1.
        migrationBuilder.Sql(@"ALTER SEQUENCE ""BaseDataTransferJobInfoSequence"" MINVALUE 0 START 0;
SELECT setval('""BaseDataTransferJobInfoSequence""', COALESCE(MAX(all_ids.""Id""), 0), true)
FROM (SELECT ""Id"" FROM ""DataTransferJobInfos"") as all_ids;");

        migrationBuilder.CreateSequence(
            name: "BaseDataTransferLogSequence");

        // Same alignment as the job-info sequence, taken from the current highest Id in
        // DataTransferLogs.
        migrationBuilder.Sql(@"ALTER SEQUENCE ""BaseDataTransferLogSequence"" MINVALUE 0 START 0;
SELECT setval('""BaseDataTransferLogSequence""', COALESCE(MAX(all_ids.""Id""), 0), true)
FROM (SELECT ""Id"" FROM ""DataTransferLogs"") as all_ids;");

        migrationBuilder.CreateSequence(
            name: "EtlTableParameterSequence");

        // The parameter sequence is seeded from DataSetParameters, which keeps its table name
        // while its Ids move to this sequence.
        migrationBuilder.Sql(@"ALTER SEQUENCE ""EtlTableParameterSequence"" MINVALUE 0 START 0;
SELECT setval('""EtlTableParameterSequence""', COALESCE(MAX(all_ids.""Id""), 0), true)
FROM (SELECT ""Id"" FROM ""DataSetParameters"") as all_ids;");

        migrationBuilder.CreateSequence(
            name: "EtlTableSequence");

        // The EtlTableSequence is seeded from DataSets, so new DataSets rows continue after the
        // highest existing Id.
        migrationBuilder.Sql(@"ALTER SEQUENCE ""EtlTableSequence"" MINVALUE 0 START 0;
SELECT setval('""EtlTableSequence""', COALESCE(MAX(all_ids.""Id""), 0), true)
FROM (SELECT ""Id"" FROM ""DataSets"") as all_ids;");

        // OldAnnotation records that the column was identity-by-default, so removing it drops the
        // identity. The new default calls nextval on the named sequence instead, keeping existing
        // Ids and continuing from the value set above.
        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferLogs",
            type: "integer",
            nullable: false,
            defaultValueSql: "nextval('\"BaseDataTransferLogSequence\"')",
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: false)
            .OldAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferJobInfos",
            type: "integer",
            nullable: false,
            defaultValueSql: "nextval('\"BaseDataTransferJobInfoSequence\"')",
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: false)
            .OldAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        // DataSets is the principal table for both foreign keys. Its Id keeps the integer type and
        // non-null rule, and only its value source changes.
        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataSets",
            type: "integer",
            nullable: false,
            defaultValueSql: "nextval('\"EtlTableSequence\"')",
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: false)
            .OldAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataSetParameters",
            type: "integer",
            nullable: false,
            defaultValueSql: "nextval('\"EtlTableParameterSequence\"')",
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: false)
            .OldAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        // This foreign key is re-added on the renamed column with the same cascade-on-delete and
        // no-action-on-update rules as the one dropped at the start of Up, so deleting a DataSets
        // row still removes its parameter rows.
        migrationBuilder.AddForeignKey(
            name: "FK_DataSetParameters_DataSets_EtlTableId",
            table: "DataSetParameters",
            column: "EtlTableId",
            principalTable: "DataSets",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade,
            onUpdate: ReferentialAction.NoAction);

        // Deleting a DataSets row also deletes its DataTransferJobInfos rows through this cascade.
        migrationBuilder.AddForeignKey(
            name: "FK_DataTransferJobInfos_DataSets_EtlTableId",
            table: "DataTransferJobInfos",
            column: "EtlTableId",
            principalTable: "DataSets",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade,
            onUpdate: ReferentialAction.NoAction);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down drops the EtlTableId-named keys first, so the columns can be renamed and the keys
        // re-created under their DataSetId names at the end.
        migrationBuilder.DropForeignKey(
            name: "FK_DataSetParameters_DataSets_EtlTableId",
            table: "DataSetParameters");

        migrationBuilder.DropForeignKey(
            name: "FK_DataTransferJobInfos_DataSets_EtlTableId",
            table: "DataTransferJobInfos");

        // All four sequences created in Up are removed here.
        migrationBuilder.DropSequence(
            name: "BaseDataTransferJobInfoSequence");

        migrationBuilder.DropSequence(
            name: "BaseDataTransferLogSequence");

        migrationBuilder.DropSequence(
            name: "EtlTableParameterSequence");

        migrationBuilder.DropSequence(
            name: "EtlTableSequence");

        // These renames mirror Up exactly, restoring DataSetId on the same three tables and the
        // original names on the two indexes.
        migrationBuilder.RenameColumn(
            name: "EtlTableId",
            table: "DataTransferLogs",
            newName: "DataSetId");

        migrationBuilder.RenameColumn(
            name: "EtlTableId",
            table: "DataTransferJobInfos",
            newName: "DataSetId");

        migrationBuilder.RenameIndex(
            name: "IX_DataTransferJobInfos_EtlTableId",
            table: "DataTransferJobInfos",
            newName: "IX_DataTransferJobInfos_DataSetId");

        migrationBuilder.RenameColumn(
            name: "EtlTableId",
            table: "DataSetParameters",
            newName: "DataSetId");

        migrationBuilder.RenameIndex(
            name: "IX_DataSetParameters_EtlTableId",
            table: "DataSetParameters",
            newName: "IX_DataSetParameters_DataSetId");

        // Annotation re-applies identity-by-default, and oldDefaultValueSql tells EF that the
        // sequence-based default is being replaced.
        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferLogs",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"BaseDataTransferLogSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferJobInfos",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"BaseDataTransferJobInfoSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataSets",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"EtlTableSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataSetParameters",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"EtlTableParameterSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        // The keys come back with their original DataSetId names and the same cascade and
        // no-action rules used throughout this migration.
        migrationBuilder.AddForeignKey(
            name: "FK_DataSetParameters_DataSets_DataSetId",
            table: "DataSetParameters",
            column: "DataSetId",
            principalTable: "DataSets",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade,
            onUpdate: ReferentialAction.NoAction);

        migrationBuilder.AddForeignKey(
            name: "FK_DataTransferJobInfos_DataSets_DataSetId",
            table: "DataTransferJobInfos",
            column: "DataSetId",
            principalTable: "DataSets",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade,
            onUpdate: ReferentialAction.NoAction);
    }
}
