using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class RefactorConditionalFormatAndDisplayTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemFields~",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_LineSettingsConditionalFormattingRules_DashboardItemFields_~",
                table: "LineSettingsConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_MarkSettingsConditionalFormattingRules_DashboardItemFields_~",
                table: "MarkSettingsConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_MarkSettingsConditionalFormattingRules_SourceFieldId",
                table: "MarkSettingsConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_LineSettingsConditionalFormattingRules_SourceFieldId",
                table: "LineSettingsConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_SourceFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "MarkSettingsConditionalFormattingRules");

            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "LineSettingsConditionalFormattingRules");

            migrationBuilder.DropColumn(
                name: "MaxFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropColumn(
                name: "MinFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.CreateSequence(
                name: "ConditionSequence");

            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "MarkSettingsConditionalFormats",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "LineSettingsConditionalFormats",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "DashboardItemConditionalFormats",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateTable(
                name: "DashboardItemConditionalDisplayConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ConditionSequence\"')"),
                    DashboardItemConditionalDisplayId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    FieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemConditionalDisplayConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardItemConditionalDisplayConditions_DashboardItemCond~",
                        column: x => x.DashboardItemConditionalDisplayId,
                        principalTable: "DashboardItemConditionalDisplays",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DashboardItemConditionalFormattingRuleConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ConditionSequence\"')"),
                    DashboardItemConditionalFormattingRuleId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    FieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemConditionalFormattingRuleConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DashboardItemConditionalFormattingRuleConditions_DashboardI~",
                        column: x => x.DashboardItemConditionalFormattingRuleId,
                        principalTable: "DashboardItemConditionalFormattingRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "LineSettingsConditionalFormattingRuleConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ConditionSequence\"')"),
                    LineSettingsConditionalFormattingRuleId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    FieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineSettingsConditionalFormattingRuleConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                        column: x => x.LineSettingsConditionalFormattingRuleId,
                        principalTable: "LineSettingsConditionalFormattingRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MarkSettingsConditionalFormattingRuleConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ConditionSequence\"')"),
                    MarkSettingsConditionalFormattingRuleId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    FieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarkSettingsConditionalFormattingRuleConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MarkSettingsConditionalFormattingRuleConditions_MarkSetting~",
                        column: x => x.MarkSettingsConditionalFormattingRuleId,
                        principalTable: "MarkSettingsConditionalFormattingRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ReferenceLineConditionalDisplayConditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"ConditionSequence\"')"),
                    ReferenceLineConditionalDisplayId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    FieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReferenceLineConditionalDisplayConditions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                        column: x => x.ReferenceLineConditionalDisplayId,
                        principalTable: "ReferenceLineConditionalDisplays",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_MarkSettingsConditionalFormats_SourceFieldId",
                table: "MarkSettingsConditionalFormats",
                column: "SourceFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_LineSettingsConditionalFormats_SourceFieldId",
                table: "LineSettingsConditionalFormats",
                column: "SourceFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormats_SourceFieldId",
                table: "DashboardItemConditionalFormats",
                column: "SourceFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalDisplayConditions_DashboardItemCond~",
                table: "DashboardItemConditionalDisplayConditions",
                column: "DashboardItemConditionalDisplayId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRuleConditions_DashboardI~",
                table: "DashboardItemConditionalFormattingRuleConditions",
                column: "DashboardItemConditionalFormattingRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                table: "LineSettingsConditionalFormattingRuleConditions",
                column: "LineSettingsConditionalFormattingRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_MarkSettingsConditionalFormattingRuleConditions_MarkSetting~",
                table: "MarkSettingsConditionalFormattingRuleConditions",
                column: "MarkSettingsConditionalFormattingRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions",
                column: "ReferenceLineConditionalDisplayId");

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_SourceF~",
                table: "DashboardItemConditionalFormats",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_LineSettingsConditionalFormats_DashboardItemFields_SourceFi~",
                table: "LineSettingsConditionalFormats",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MarkSettingsConditionalFormats_DashboardItemFields_SourceFi~",
                table: "MarkSettingsConditionalFormats",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
