using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250815095351_Add_SectionAccessTableLoadScheduler")]
    public partial class Add_SectionAccessTableLoadScheduler : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_DataSetId",
                table: "DataSetLoadSchedulers");

            migrationBuilder.RenameColumn(
                name: "DataSetId",
                table: "DataSetLoadSchedulers",
                newName: "EtlTableId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetLoadSchedulers_DataSetId",
                table: "DataSetLoadSchedulers",
                newName: "IX_DataSetLoadSchedulers_EtlTableId");

            migrationBuilder.CreateSequence(
                name: "EtlTableLoadSchedulerSequence");

            migrationBuilder.Sql("ALTER SEQUENCE \"EtlTableLoadSchedulerSequence\" MINVALUE 0 START 0;\nSELECT setval('\"EtlTableLoadSchedulerSequence\"', COALESCE(MAX(all_ids.\"Id\"), 0), true)\nFROM (SELECT \"Id\" FROM \"DataSetLoadSchedulers\") as all_ids;");

            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "DataSetLoadSchedulers",
                type: "integer",
                nullable: false,
                defaultValueSql: "nextval('\"EtlTableLoadSchedulerSequence\"')",
                oldClrType: typeof(int),
                oldType: "integer")
                .OldAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            migrationBuilder.CreateTable(
                name: "SectionAccessTableLoadSchedulers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"EtlTableLoadSchedulerSequence\"')"),
                    EtlTableId = table.Column<int>(type: "integer", nullable: false),
                    ReloadDatetimeCronExpression = table.Column<string>(type: "text", nullable: true),
                    ReloadDatetimeCronDescription = table.Column<string>(type: "text", nullable: true),
                    IsReloadActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionAccessTableLoadSchedulers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SectionAccessTableLoadSchedulers_SectionAccessTables_EtlTab~",
                        column: x => x.EtlTableId,
                        principalTable: "SectionAccessTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId");

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_EtlTableId",
                table: "DataSetLoadSchedulers",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_EtlTableId",
                table: "DataSetLoadSchedulers");

            migrationBuilder.DropTable(
                name: "SectionAccessTableLoadSchedulers");

            migrationBuilder.DropSequence(
                name: "EtlTableLoadSchedulerSequence");

            migrationBuilder.RenameColumn(
                name: "EtlTableId",
                table: "DataSetLoadSchedulers",
                newName: "DataSetId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetLoadSchedulers_EtlTableId",
                table: "DataSetLoadSchedulers",
                newName: "IX_DataSetLoadSchedulers_DataSetId");

            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "DataSetLoadSchedulers",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValueSql: "nextval('\"EtlTableLoadSchedulerSequence\"')")
                .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_DataSetId",
                table: "DataSetLoadSchedulers",
                column: "DataSetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
