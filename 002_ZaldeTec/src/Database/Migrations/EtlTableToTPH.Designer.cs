#pragma warning disable CA1861
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class EtlTableToTPH : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ApplicationDataSets_EtlTables_DataSetId",
                table: "ApplicationDataSets");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFields_EtlTables_EtlTableId",
                table: "DataSetFields");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetLoadSchedulers_EtlTables_EtlTableId",
                table: "DataSetLoadSchedulers");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetMetaInformations_EtlTables_EtlTableId",
                table: "DataSetMetaInformations");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetParameters_EtlTables_EtlTableId",
                table: "DataSetParameters");

            migrationBuilder.DropForeignKey(
                name: "FK_DataSetTransformations_EtlTables_EtlTableId",
                table: "DataSetTransformations");

            migrationBuilder.DropForeignKey(
                name: "FK_DataTransferJobInfos_EtlTables_EtlTableId",
                table: "DataTransferJobInfos");

            migrationBuilder.DropForeignKey(
                name: "FK_EtlTables_Applications_ApplicationId",
                table: "EtlTables");

            migrationBuilder.DropForeignKey(
                name: "FK_EtlTables_DataSources_DataSourceId",
                table: "EtlTables");

            migrationBuilder.DropForeignKey(
                name: "FK_EtlTables_DataSources_SectionAccessTable_DataSourceId",
                table: "EtlTables");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableDataTransferJobInfos_EtlTables_EtlTableId",
                table: "SectionAccessTableDataTransferJobInfos");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableFields_EtlTables_EtlTableId",
                table: "SectionAccessTableFields");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableLoadSchedulers_EtlTables_EtlTableId",
                table: "SectionAccessTableLoadSchedulers");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableParameters_EtlTables_EtlTableId",
                table: "SectionAccessTableParameters");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableRelationships_EtlTables_SectionAccessTabl~",
                table: "SectionAccessTableRelationships");

            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTableTransformations_EtlTables_EtlTableId",
                table: "SectionAccessTableTransformations");

            migrationBuilder.DropForeignKey(
                name: "FK_SubDatasetTreeNodes_EtlTables_DatasetId",
                table: "SubDatasetTreeNodes");

            migrationBuilder.DropPrimaryKey(
                name: "PK_EtlTables",
                table: "EtlTables");

            migrationBuilder.DropIndex(
                name: "IX_EtlTables_Name",
                table: "EtlTables");

            migrationBuilder.DropIndex(
                name: "IX_EtlTables_SectionAccessTable_DataSourceId",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "Description",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "IsDirect",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "DatasetCreationRestrictionOrigin",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "SectionAccessTable_DataSourceId",
                table: "EtlTables");

            migrationBuilder.RenameTable(
                name: "EtlTables",
                newName: "SectionAccessTables");

            migrationBuilder.RenameIndex(
                name: "IX_EtlTables_DataSourceId",
                table: "SectionAccessTables",
                newName: "IX_SectionAccessTables_DataSourceId");

            migrationBuilder.RenameIndex(
                name: "IX_EtlTables_ApplicationId",
                table: "SectionAccessTables",
                newName: "IX_SectionAccessTables_ApplicationId");

            migrationBuilder.CreateSequence(
                name: "EtlTableSequence");

            migrationBuilder.AlterColumn<int>(
                name: "ApplicationId",
                table: "SectionAccessTables",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "SectionAccessTables",
                type: "integer",
                nullable: false,
                defaultValueSql: "nextval('\"EtlTableSequence\"')",
                oldClrType: typeof(int),
                oldType: "integer")
                .OldAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            migrationBuilder.AddPrimaryKey(
                name: "PK_SectionAccessTables",
                table: "SectionAccessTables",
                column: "Id");

            migrationBuilder.CreateTable(
                name: "DataSets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"EtlTableSequence\"')"),
                    Created = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    Modified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    DataSourceId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Query = table.Column<string>(type: "text", nullable: true),
                    IsDirect = table.Column<bool>(type: "boolean", nullable: false),
                    DatasetCreationRestrictionOrigin = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSets", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSets_DataSources_DataSourceId",
                        column: x => x.DataSourceId,
                        principalTable: "DataSources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_DataSourceId",
                table: "DataSets",
                column: "DataSourceId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_Name",
                table: "DataSets",
                column: "Name",
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_ApplicationDataSets_DataSets_DataSetId",
                table: "ApplicationDataSets",
                column: "DataSetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFields_DataSets_EtlTableId",
                table: "DataSetFields",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetLoadSchedulers_DataSets_EtlTableId",
                table: "DataSetLoadSchedulers",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetParameters_DataSets_EtlTableId",
                table: "DataSetParameters",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetTransformations_DataSets_EtlTableId",
                table: "DataSetTransformations",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataTransferJobInfos_DataSets_EtlTableId",
                table: "DataTransferJobInfos",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableDataTransferJobInfos_SectionAccessTables_~",
                table: "SectionAccessTableDataTransferJobInfos",
                column: "EtlTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableFields_SectionAccessTables_EtlTableId",
                table: "SectionAccessTableFields",
                column: "EtlTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableLoadSchedulers_SectionAccessTables_EtlTab~",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableParameters_SectionAccessTables_EtlTableId",
                table: "SectionAccessTableParameters",
                column: "EtlTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableRelationships_SectionAccessTables_Section~",
                table: "SectionAccessTableRelationships",
                column: "SectionAccessTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTables_Applications_ApplicationId",
                table: "SectionAccessTables",
                column: "ApplicationId",
                principalTable: "Applications",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTables_DataSources_DataSourceId",
                table: "SectionAccessTables",
                column: "DataSourceId",
                principalTable: "DataSources",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTableTransformations_SectionAccessTables_EtlTa~",
                table: "SectionAccessTableTransformations",
                column: "EtlTableId",
                principalTable: "SectionAccessTables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes",
                column: "DatasetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
