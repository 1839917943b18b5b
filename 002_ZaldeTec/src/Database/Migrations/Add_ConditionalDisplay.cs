/*
 * An EF Core migration that lets a condition belong either to a conditional formatting rule or to
 * a new dashboard item conditional display. Up makes the rule reference nullable, adds the display
 * table and its reference column, and uses a check constraint so that exactly one reference is
 * set. It then runs a data script that GetSql builds from a CSV mapping and a SQL template. Down
 * deletes display-owned conditions first, so the rule column can become non-null again, then
 * removes the new schema and restores the cascading foreign key.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    using DbContext = ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;

    /// <inheritdoc />
    [DbContext(typeof(DbContext))] [Migration("20250127173215_Add_ConditionalDisplay")]
    public partial class Add_ConditionalDisplay : Migration {
        /// <summary>
        /// Both files are read relative to AppContext.BaseDirectory, so they must be copied to the
        /// build output under these subfolders.
        /// </summary>
        private string GetSql (string csvFile, string sqlFile) {
            var mapping = File.ReadAllText (Path.Combine (AppContext.BaseDirectory, $"Migrations/Sql/GraphConfigs/Dictionaries/{csvFile}"));
            // Turns each "a;b;" line into "('a', 'b'),". Regex '.' does not match '\n' but does
            // match '\r', so on CRLF files the '\r' stays outside the match and is stripped
            // afterwards. With more than two fields the greedy first group takes the extra ones:
            // "a;b;c;" gives ('a;b', 'c').
            mapping = Regex.Replace (mapping, @"(.+);(.+);", "('$1', '$2'),").Replace ("\r", "");
            var script = File.ReadAllText (Path.Combine (AppContext.BaseDirectory, $"Migrations/Sql/DataConfigs/{sqlFile}"));
            // The slice drops the final character, which is the trailing comma only when the file
            // ends right after the last row. An empty mapping makes the slice throw.
            return script.Replace ("{CSV_VALUES}", mapping [..^1]);
        }

        /// <inheritdoc />
        protected override void Up (MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped so the column can be altered, and it is added back
            // further down.
            migrationBuilder.DropForeignKey (
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            // Nullable because rows that belong to a conditional display carry no rule.
            migrationBuilder.AlterColumn<int> (
                name: "ConditionalFormattingRuleId",
                table: "Conditions",
                type: "integer",
                nullable: true,
                oldClrType: typeof (int),
                oldType: "integer");

            migrationBuilder.AddColumn<int> (
                name: "DashboardItemConditionalDisplayId",
                table: "Conditions",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateTable (
                name: "DashboardItemConditionalDisplays",
                columns: table => new
                {
                    Id = table.Column<int> (type: "integer", nullable: false)
                        .Annotation ("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SourceFieldId = table.Column<int> (type: "integer", nullable: false),
                    DashboardItemId = table.Column<int> (type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Cascade on both parents removes a display when its dashboard item or its
                    // source field is deleted.
                    table.PrimaryKey ("PK_DashboardItemConditionalDisplays", x => x.Id);
                    table.ForeignKey (
                        name: "FK_DashboardItemConditionalDisplays_DashboardItemFields_Source~",
                        column: x => x.SourceFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey (
                        name: "FK_DashboardItemConditionalDisplays_DashboardItems_DashboardIt~",
                        column: x => x.DashboardItemId,
                        principalTable: "DashboardItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex (
                name: "IX_Conditions_DashboardItemConditionalDisplayId",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId");

            // AND binds tighter than OR, so this reads (rule null AND display set) OR (rule set
            // AND display null). For example, rule 5 with no display passes, while both set or
            // both null fail.
            migrationBuilder.AddCheckConstraint (
                name: "CK_Condition_OneRefFk",
                table: "Conditions",
                sql: "\"ConditionalFormattingRuleId\" is null and \"DashboardItemConditionalDisplayId\" is not null or \"ConditionalFormattingRuleId\" is not null and \"DashboardItemConditionalDisplayId\" is null");

            migrationBuilder.CreateIndex (
                name: "IX_DashboardItemConditionalDisplays_DashboardItemId",
                table: "DashboardItemConditionalDisplays",
                column: "DashboardItemId");

            migrationBuilder.CreateIndex (
                name: "IX_DashboardItemConditionalDisplays_SourceFieldId",
                table: "DashboardItemConditionalDisplays",
                column: "SourceFieldId");

            // No onDelete is given, so the migration builder uses NoAction here instead of the
            // Cascade that Down restores.
            migrationBuilder.AddForeignKey (
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey (
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId",
                principalTable: "DashboardItemConditionalDisplays",
                principalColumn: "Id");

            // Runs last, after the new table, column and keys exist for the script to fill.
            migrationBuilder.Sql (GetSql ("Mapping.csv", "add_conditional_format.sql"));
        }

        /// <inheritdoc />
        protected override void Down (MigrationBuilder migrationBuilder)
        {
            // Must run before the column is made non-null below. Every row with a null rule
            // belongs to a display and would otherwise block that change.
            migrationBuilder.Sql (@"delete from public.""Conditions"" where ""ConditionalFormattingRuleId"" is null;");

            migrationBuilder.DropForeignKey (
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            // Dropped before the table it points to, because the table cannot be dropped while
            // Conditions still references it.
            migrationBuilder.DropForeignKey (
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions");

            migrationBuilder.DropTable (
                name: "DashboardItemConditionalDisplays");

            migrationBuilder.DropIndex (
                name: "IX_Conditions_DashboardItemConditionalDisplayId",
                table: "Conditions");

            migrationBuilder.DropCheckConstraint (
                name: "CK_Condition_OneRefFk",
                table: "Conditions");

            migrationBuilder.DropColumn (
                name: "DashboardItemConditionalDisplayId",
                table: "Conditions");

            // After the delete above no nulls remain, so the default of 0 fills no existing row.
            migrationBuilder.AlterColumn<int> (
                name: "ConditionalFormattingRuleId",
                table: "Conditions",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof (int),
                oldType: "integer",
                oldNullable: true);

            migrationBuilder.AddForeignKey (
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
