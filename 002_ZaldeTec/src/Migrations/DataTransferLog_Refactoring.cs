/*
 * An Entity Framework Core migration that folds the rows of the two SectionAccessTable tables into
 * the DataTransferJobInfos and DataTransferLogs tables, keeping their Id values. It first turns
 * both Id columns from defaults drawn from shared sequences into PostgreSQL identity columns. It
 * then copies job infos before logs, and after each copy it moves the identity sequence past the
 * copied Ids. Only then does it drop the old tables and the shared sequences.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251105112300_DataTransferLog_Refactoring")]
public partial class DataTransferLog_Refactoring : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Identity by default, unlike identity always, still accepts an explicit Id in an insert,
        // which the copies below rely on. The old default on the shared log sequence is removed
        // here.
        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferLogs",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"BaseDataTransferLogSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        // The same switch for job infos, which removes the column's link to the shared job info
        // sequence.
        migrationBuilder.AlterColumn<int>(
            name: "Id",
            table: "DataTransferJobInfos",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldDefaultValueSql: "nextval('\"BaseDataTransferJobInfoSequence\"')")
            .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

        // Job infos are copied before logs, so each copied log's DataTransferJobInfoId can point
        // at a job info row that is already present. Ids are copied as they stand.
        migrationBuilder.Sql("""
                             insert into "DataTransferJobInfos" ("Id",
                                                                 "EtlTableId",
                                                                 "UserId",
                                                                 "DateStart",
                                                                 "DateEnd",
                                                                 "Status",
                                                                 "Comment",
                                                                 "Transformations",
                                                                 "DatasetQuery")
                             select "Id",
                                    "EtlTableId",
                                    "UserId",
                                    "DateStart",
                                    "DateEnd",
                                    "Status",
                                    "Comment",
                                    "Transformations",
                                    "DatasetQuery"
                             from "SectionAccessTableDataTransferJobInfos";
                             """);

        // Explicit Ids do not advance the identity sequence, so it is set to the largest Id with
        // is_called true. With a largest Id of 42, the next insert gets 43. On an empty table,
        // coalesce gives 0, and setval to 0 needs the sequence's minimum lowered to 0 first. The
        // next insert then gets 1.
        migrationBuilder.Sql("""
                             alter sequence "DataTransferJobInfos_Id_seq" minvalue 0 start 0;
                             select setval(pg_get_serial_sequence('"DataTransferJobInfos"', 'Id'), (select coalesce(max("Id"), 0) from "DataTransferJobInfos"), true);
                             """);

        // The log Ids are copied as they stand. DataTransferJobInfoId keeps pointing at the job
        // info Ids copied above.
        migrationBuilder.Sql("""
                             insert into "DataTransferLogs" ("Id",
                                                             "TransferId",
                                                             "EtlTableId",
                                                             "TimeStamp",
                                                             "ActionType",
                                                             "User",
                                                             "Log",
                                                             "DataTransferJobInfoId")
                             select "Id",
                                    "TransferId",
                                    "EtlTableId",
                                    "TimeStamp",
                                    "ActionType",
                                    "User",
                                    "Log",
                                    "DataTransferJobInfoId"
                             from "SectionAccessTableDataTransferLogs";
                             """);
        
        // The same reset as for job infos, so new logs start after the largest copied Id.
        migrationBuilder.Sql("""
                             alter sequence "DataTransferLogs_Id_seq" minvalue 0 start 0;
                             select setval(pg_get_serial_sequence('"DataTransferLogs"', 'Id'), (select coalesce(max("Id"), 0) from "DataTransferLogs"), true);
                             """);
        
        // The source tables are dropped only after both copies and sequence resets have run.
        migrationBuilder.DropTable(
            name: "SectionAccessTableDataTransferLogs");

        migrationBuilder.DropTable(
            name: "SectionAccessTableDataTransferJobInfos");

        // The sequences are dropped last, once no Id column above takes its default from them.
        migrationBuilder.DropSequence(
            name: "BaseDataTransferJobInfoSequence");

        migrationBuilder.DropSequence(
            name: "BaseDataTransferLogSequence");
    }
}
